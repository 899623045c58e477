/*
 * Carries a model and its change state as event data, both set by the constructor and replaceable
 * through public setters.
 */
namespace U.Mobile
{
    using System;

    public class ModelStateChangedEventArgs : EventArgs
    {
        public ModelStateChangedEventArgs(IModelBase model, ChangeState state)
        {
            this.Model = model;
            this.State = state;
        }

        public IModelBase Model { get; set; }
        public ChangeState State { get; set; }
    }
}
