/*
 * Keeps every property value in a per-name ModelValueItem created on first get or set; subclasses
 * read through GetValue and write through SetValue. A set first raises PropertyChanging, which may
 * cancel it, then stores the event's NewValue, moves an UnChanged model to Modify outside
 * BeginInit/EndInit and raises PropertyChanged. AcceptChanges and RejectChanges settle or undo
 * every item and return State to UnChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace U.Mobile
{
    /// <summary>
    /// A change-tracked model: each property keeps its current and accepted value in a
    /// ModelValueItem; a set makes an unchanged model Modify, AcceptChanges settles the values and
    /// RejectChanges puts the accepted ones back.
    /// </summary>
    public abstract class ModelBase : Invokable, IModelBase
    {
        /// <summary>
        /// Filled lazily by Item: a name never got or set has no entry, so GetChanges,
        /// AcceptChanges and RejectChanges pass over it.
        /// </summary>
        private readonly Dictionary<string, ModelValueItem> values = new Dictionary<string, ModelValueItem>();
        private ChangeState state;
        private bool initializing;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<PropertyChangingEventArgs> PropertyChanging;
        public event EventHandler<RejectChangedEventArgs> RejectChanged;
        public event EventHandler<ModelStateChangedEventArgs> StateChanged;

        public ChangeState State
        {
            get { return state; }
            set
            {
                // StateChanged fires only on a real change, so setting Modify on a model that is
                // already Modify raises nothing.
                if (state != value)
                {
                    state = value;
                    if (StateChanged != null)
                    {
                        StateChanged(this, new ModelStateChangedEventArgs(this, value));
                    }
                }
            }
        }

        private ModelValueItem Item(string propertyName)
        {
            ModelValueItem item;
            if (!values.TryGetValue(propertyName, out item))
            {
                item = new ModelValueItem(this, propertyName);
                values.Add(propertyName, item);
            }
            return item;
        }

        public T GetValue<T>(string propertyName)
        {
            object value = Item(propertyName).Current;
            // A property never set reads as default(T), e.g. 0 for int; a stored value of another
            // type, such as a boxed int read as long, makes the cast throw InvalidCastException.
            return value == null ? default(T) : (T)value;
        }

        /// <summary>
        /// Sets a property unless a PropertyChanging handler cancels it.
        /// </summary>
        protected void SetValue(string propertyName, object value)
        {
            ModelValueItem item = Item(propertyName);
            PropertyChangingEventArgs e = new PropertyChangingEventArgs(propertyName, item.Current, value);
            if (PropertyChanging != null)
            {
                PropertyChanging(this, e);
            }
            if (e.Cancel)
            {
                return;
            }
            item.Current = e.NewValue;
            // Only an UnChanged model becomes Modify; between BeginInit and EndInit the state is
            // left alone, so loaded values do not mark the model changed.
            if (!initializing && State == ChangeState.UnChanged)
            {
                State = ChangeState.Modify;
            }
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The names of the properties whose value differs from the accepted one.
        /// </summary>
        public List<string> GetChanges()
        {
            // Equals(object, object) compares boxed values by value, so setting an int back to its
            // accepted value drops that name from the list.
            return values.Values.Where(v => !Equals(v.Current, v.Original)).Select(v => v.PropertyName).ToList();
        }

        public void AcceptChanges()
        {
            foreach (ModelValueItem item in values.Values)
            {
                item.AcceptChange();
            }
            // State is reset only after every item is settled, so a StateChanged handler already
            // sees the accepted values.
            State = ChangeState.UnChanged;
        }

        public void RejectChanges()
        {
            foreach (ModelValueItem item in values.Values)
            {
                item.RejectChanges();
            }
            // State is set before RejectChanged fires, so its handlers see the model as UnChanged
            // with the restored values.
            State = ChangeState.UnChanged;
            if (RejectChanged != null)
            {
                RejectChanged(this, new RejectChangedEventArgs(this));
            }
        }

        /// <summary>
        /// Values set until EndInit are loaded ones: EndInit accepts them.
        /// </summary>
        public void BeginInit()
        {
            initializing = true;
        }

        public void EndInit()
        {
            initializing = false;
            // Accepting here turns the loaded values into the originals and leaves State
            // UnChanged.
            AcceptChanges();
        }

        public void Dispose()
        {
            // Clearing the events drops the references to all handlers; the values stay, and later
            // sets raise no events.
            PropertyChanged = null;
            PropertyChanging = null;
            RejectChanged = null;
            StateChanged = null;
        }
    }
}
