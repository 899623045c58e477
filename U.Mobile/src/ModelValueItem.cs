/*
 * Tracks one named property's value as a current and an original copy, so an edit can be kept or
 * undone. Current can be set at any time; AcceptChange makes it the new original, and
 * RejectChanges copies the original back.
 */
namespace U.Mobile
{
    public class ModelValueItem
    {
        object current;
        string key;
        ModelBase model;
        object original;
        
        public ModelValueItem(ModelBase model, string propertyName)
        {
            this.key = propertyName;
            this.model = model;
        }
        
        internal void AcceptChange()
        {
            this.original = this.current;
        }
        
        internal void RejectChanges()
        {
            // Before any AcceptChange the original is null, so rejecting at that point sets
            // Current to null.
            this.current = this.original;
        }

        public object Current
        {
            get
            {
                return this.current;
            }
            set
            {
                this.current = value;
            }
        }
        
        public object Original
        {
            get
            {
                return this.original;
            }
        }
        
        public string PropertyName
        {
            get
            {
                return this.key;
            }
        }
    }
}
