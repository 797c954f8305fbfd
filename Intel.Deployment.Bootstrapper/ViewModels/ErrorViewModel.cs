/*
 * Backs the error page. It turns a numeric error code into display text by trying a resource
 * string for that code, then the Windows message for the code, then a generic unknown-error text.
 * The final text is prefixed with the code in hex and published through ErrorMessage for the view.
 */
using System;
using System.ComponentModel;

using Intel.Deployment.Bootstrapper.Properties;
using Intel.Deployment.Bootstrapper.Views;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class ErrorViewModel : BaseViewModel
    {
        #region Member Vars/Props

        // -- Public ----------------------------------------

        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            private set
            {
                // Raises PropertyChanged only when the text actually changes, so setting the same
                // message again does not refresh the view.
                if (_ErrorMessage != value)
                {
                    _ErrorMessage = value;
                    OnPropertyChanged("ErrorMessage");
                }
            }
        } private string _ErrorMessage;

        #endregion
        #region Ctor

        public ErrorViewModel(MainViewModel mainViewModel) : base(mainViewModel)
        {
            BannerSubtitle = Resources.ErrorView_BannerSubtitle;
            View = new ErrorView(this);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// For example, 1639 looks up "ErrorMessage_1639". If that resource is missing, it falls
        /// back to the Windows message, then to the unknown text, and the result is shown as
        /// "0x00000667 &lt;text&gt;". A negative code such as -1 prints as 0xFFFFFFFF.
        /// </summary>
        public virtual void SetErrorCode(int errorCode)
        {
            string message;

            // -- Get message
            try
            {
                var messageKey = string.Format("ErrorMessage_{0}", errorCode);
                // GetString returns null for a missing key, which sends control to the
                // Windows-message fallback below.
                message = Resources.ResourceManager.GetString(messageKey, Resources.Culture);
            }
            catch { message = null; }

            // -- get Windows message
            if (string.IsNullOrEmpty(message))
            {
                try { message = new Win32Exception(errorCode).GetMessageOnly(); }
                catch
                {
                    // Unknown again
                    try { message = Resources.ErrorMessage_Unknown; }
                    catch { message = null; }
                }
            }

            // -- super-unknown
            message = (message ?? string.Empty).Trim();
            // A message that is whitespace-only becomes empty after Trim and is replaced here. The
            // literal text is used if the unknown resource is also empty or cannot be read.
            if (string.IsNullOrEmpty(message))
            {
                // Unknown again
                try { message = Resources.ErrorMessage_Unknown; }
                catch { message = null; }

                if (string.IsNullOrEmpty(message))
                {
                    message = "Unknown error";
                }
            }

            // -- prepend error code
            message = string.Format("0x{0:X8} {1}", errorCode, message);

            // -- expose to UI
            ErrorMessage = message;
        }
        #endregion
    }
}
