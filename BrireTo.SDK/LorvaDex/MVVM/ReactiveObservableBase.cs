/*
 * Serializable base for view models that combines ReactiveUI property notification and activation
 * with an MVVM Light messenger. Derived classes send property-change messages through Broadcast,
 * and disposing runs Cleanup, which unregisters the instance from its messenger.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SDK.LorvaDex.Interface;
using ReactiveUI;
using System;
using System.Runtime.Serialization;

namespace BrireTo.SDK.LorvaDex.MVVM
{
    [DataContract]
    public abstract class ReactiveObservableBase : ReactiveObject, IActivatableReactiveObject
    {
        [IgnoreDataMember]
        private IMessenger _messengerInstance;
        /// <summary>
        /// Set on the first Dispose, so repeated calls do nothing.
        /// </summary>
        private bool _isDisposed;

        [IgnoreDataMember]
        public ViewModelActivator Activator { get; }

        protected ReactiveObservableBase() : this(Messenger.Default) { }

        protected ReactiveObservableBase(IMessenger messenger)
        {
            Activator = new ViewModelActivator();
            MessengerInstance = messenger;
        }

        [IgnoreDataMember]
        protected IMessenger MessengerInstance
        {
            // Assigning null does not turn messaging off: reads then fall back to
            // Messenger.Default.
            get { return _messengerInstance ?? Messenger.Default; }
            set { _messengerInstance = value; }
        }

        public virtual void Cleanup()
        {
            // Drops every registration this instance holds on the messenger.
            MessengerInstance?.Unregister(this);
        }

        protected virtual void Broadcast<T>(T oldValue, T newValue, string propertyName)
        {
            // Recipients get this instance as sender along with the old and new values.
            var message = new PropertyChangedMessage<T>(this, oldValue, newValue, propertyName);
            MessengerInstance?.Send(message);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                // Only an explicit Dispose reaches Cleanup; the finalizer passes false and leaves
                // the messenger alone.
                if (disposing)
                    Cleanup();

                _isDisposed = true;
            }
        }

        ~ReactiveObservableBase()
        {
            // By convention the Dispose() method calls GC.SuppressFinalize
            // after executing, so the finalizer is only called if the
            // Dispose() method does not get called.
            Dispose(false);
        }

        public void Dispose()
        {
            // The Dispose(true) method will perform all the cleanup work.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
