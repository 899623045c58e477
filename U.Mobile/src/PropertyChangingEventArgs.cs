/*
 * Carries a property's name with its old and new values for a change that handlers may cancel
 * through the inherited Cancel flag. NewValue is settable so a handler can replace the incoming
 * value, while OldValue is read-only.
 */
using System.ComponentModel;
using U.MobileTool;

namespace U.Mobile
{
    public class PropertyChangingEventArgs : CancelEventArgs
    {
        object newValue;
        object oldValue;
        public PropertyChangingEventArgs(string name, object oldValue, object newValue)
        {
            this.PropertyName = name;
            this.oldValue = oldValue;
            this.newValue = newValue;
        }
        public object NewValue
        {
            get { return newValue; }
            set { newValue = value; }
        }
        public object OldValue { get { return oldValue; } }
        public string PropertyName { get; set; }
    }
}
