/*
 * Passes text messages, including DIFx API log events once RegisterDifxCallback is called, to the
 * delegate given to the constructor. The callback delegate is kept in a property while it is
 * registered, and UnregisterDifxCallback, Dispose or the finalizer clears it.
 */
using System;
using System.Linq;

namespace Intel.Tools.DeviceManager
{
    internal class MessageHandler : IDisposable
    {
        private ReceiveMessageDelegate MessageDelegate { get; set; }
        public Win32Interop.DifxApiLogCallback DifxApiLogCallback { get; set; }
        
        public MessageHandler(ReceiveMessageDelegate method)
        {
            this.MessageDelegate = method; //Initialize message delegate.
        }

        ~MessageHandler()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (DifxApiLogCallback != null)
            {
                UnregisterDifxCallback(); //Unregister DifxApiCallback to ensure resource is cleaned.
            }
        }

        internal void RegisterDifxCallback()
        {
            this.DifxApiLogCallback = new Win32Interop.DifxApiLogCallback(DIFxAPILogCallbackMethod);
            Win32Interop.DIFXAPISetLogCallback(this.DifxApiLogCallback, IntPtr.Zero);
        }

        internal void UnregisterDifxCallback()
        {
            if (this.DifxApiLogCallback != null)
            {
                // Clearing the property first means a repeated unregister, or a later Dispose,
                // sees null and skips the call.
                this.DifxApiLogCallback = null;
                Win32Interop.DIFXAPISetLogCallback(null, IntPtr.Zero);
            }
        }

        public void DIFxAPILogCallbackMethod(DifxApiLog eventType, int errorCode, string eventDescription, IntPtr callbackContext)
        {
            // Pads the event name to the longest DifxApiLog name so the columns line up. For
            // example, if that name has 7 characters, the format becomes "DIFX: {0,-7} 0x{1:X8}
            // {2}" and errorCode 5 prints as 0x00000005.
            int maxDifxApiLogLength = Enum.GetNames(typeof(DifxApiLog)).Max(s => s.Length);
            Relay("DIFX: {0,-" + maxDifxApiLogLength + "} 0x{1:X8} {2}", eventType, errorCode, eventDescription);
        }

        public void Relay(string message)
        {
            this.MessageDelegate(message);
        }

        public void Relay(string format, params object[] args)
        {
            // string.Format throws FormatException when the format refers to more arguments than
            // args holds.
            this.MessageDelegate(string.Format(format, args));
        }
    }
}
