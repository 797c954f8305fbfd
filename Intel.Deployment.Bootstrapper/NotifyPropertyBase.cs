using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Threading;

namespace Intel.Deployment.Bootstrapper
{

    /// <summary>
    /// An implementation of a class with a PropertyChanged event.
    /// </summary>
    public class NotifyPropertyBase : INotifyPropertyChanged
    {
        /// <summary>
        /// The PropertyChanged event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Base constructor for the a class with the PropertyChanged event.
        /// </summary>
        public NotifyPropertyBase() { }

        /// <summary>
        /// Called from a property set. Raises the PropertyChanged with the appropriate parameters.
        /// </summary>
        /// <param name="propertyName">The name of the property that was set.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copied to a local first, so a subscriber removed on another thread between the null
            // check and the call cannot leave a null delegate.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        /// <summary>
        /// Called from a property set. Raises the PropertyChanged with the appropriate parameters. This is a thread-safe method.
        /// </summary>
        /// <param name="propertyName">The name of the property that was set.</param>
        protected virtual void OnPropertyChanged(string propertyName, DispatcherObject dispatcherObject)
        {
            // Handlers always run on the dispatcher's thread. Invoke blocks the calling thread
            // until they finish. dispatcherObject must not be null.
            if (dispatcherObject.Dispatcher.CheckAccess())
                OnPropertyChanged(propertyName);
            else
                dispatcherObject.Dispatcher.Invoke(() => OnPropertyChanged(propertyName));
        }

        /// <summary>
        /// Looks up the property of the given name on this object.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        private void VerifyPropertyName(string propertyName)
        {
            PropertyDescriptor descriptor = TypeDescriptor.GetProperties(this)[propertyName];
        }
    }
}
