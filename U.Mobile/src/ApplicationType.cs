/*
 * Declares one enum whose four members take 0 to 3 in the order written.
 */
namespace U.Mobile
{
    public enum ApplicationType
    {
        System, User, Internal, Any
    }
}
