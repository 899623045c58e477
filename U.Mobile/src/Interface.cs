/*
 * Declares contracts for dispatching delegate calls, exposing a shared collection lock, tracking
 * changes on a model object, bulk-loading an observable collection, and a reader-writer lock.
 * ICollectionLock hands out an ILibReaderWriterLock. IModelBase combines IInvokable with the
 * standard property-change and disposal interfaces and adds its own change events and a
 * ChangeState.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Specialized;

namespace U.Mobile
{
	public interface ILibDispatcher
    {
        /// <summary>
        /// Both Invoke and InvokeEx take a delegate and its arguments and return the call's result
        /// as object.
        /// </summary>
        object Invoke(Delegate method, params object[] args);
        object InvokeEx(Delegate method, params object[] args);
        bool DispatchRequired {
            get;
        }
        bool InvokeRequired {
            get;
        }
        bool IsHandleCreated {
            get;
        }
    }
    public interface ICollectionLock
    {
        ILibReaderWriterLock Lock
        {
            get;
        }
    }
    public interface IModelBase : IInvokable, INotifyPropertyChanged, IDisposable
    {
        event EventHandler<PropertyChangingEventArgs> PropertyChanging;
        event EventHandler<RejectChangedEventArgs> RejectChanged;
        event EventHandler<ModelStateChangedEventArgs> StateChanged;
        void AcceptChanges();
        void BeginInit();
        void EndInit();
        List<string> GetChanges();
        T GetValue<T>(string propertyName);
        void RejectChanges();
        ChangeState State
        {
            get;
            set;
        }
    }
    public interface ILibObservableCollection : IList, ICollection, IEnumerable, INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// Takes a LibObservableCollectionAdd callback, which receives one object, and a
        /// collection-changed handler, and reports the outcome as a bool.
        /// </summary>
        bool InitData(LibObservableCollectionAdd func, NotifyCollectionChangedEventHandler hander);
    }
    public interface ILibReaderWriterLock
    {
        void AcquireReaderLock();
        void AcquireWriterLock();
        /// <summary>
        /// The cookie passed by ref here is the one UpgradeToWriterLock returns, as with the
        /// System.Threading.ReaderWriterLock upgrade and downgrade pair.
        /// </summary>
        void DowngradeFromWriterLock(ref LockCookie lockCookie);
        void ReleaseReaderLock();
        void ReleaseWriterLock();
        LockCookie UpgradeToWriterLock();
        bool IsReaderLockHeld
        {
            get;
        }
        bool IsWriterLockHeld
        {
            get;
        }
    }
}
