/*
 * Declares two delegates: a test that compares two objects, and a callback that adds one object.
 */
using U.Download;

namespace U.Mobile
{
    public delegate bool IsEquial(object ob1, object ob2);
    public delegate void LibObservableCollectionAdd(object ob);
}
