using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Intel.Tools.DeviceManager
{
    /// <summary>
    /// Owns a native SetupAPI device info set that every contained Device reads through. Disposing
    /// the list invalidates all of its devices.
    /// </summary>
    public class DeviceList : System.Collections.Generic.List<Device>, IDisposable
    {
        #region Fields (private)

        private IntPtr? _DeviceInfoSet = null;

        #endregion Fields (private)

        #region Methods (public)

        public void Dispose()
        {
            if (this.IsDisposed == false)
            {
                // The handle getter creates the set if it was never requested, so disposing an
                // unused list creates and then destroys one.
                if (Win32Interop.SetupDiDestroyDeviceInfoList(this.DeviceInfoSet) == false)
                {
                    int lastErrorCode = Marshal.GetLastWin32Error();

                    // The handle is cleared before throwing, so a repeated Dispose or the
                    // finalizer does not destroy it twice.
                    this.DeviceInfoSet = IntPtr.Zero;

                    if (0 != lastErrorCode)
                    {
                        throw new Win32Exception(lastErrorCode);
                    }
                }

                this.DeviceInfoSet = IntPtr.Zero;
                this.Clear();
            }
        }

        #endregion Methods (public)

        #region Properties (internal)

        /// <summary>
        /// This property is not read or written by anything here.
        /// </summary>
        internal DeviceList                 Current { get; set; }
        /// <summary>
        /// Disposed is represented by a zero handle. A set that failed to create throws instead of
        /// returning zero.
        /// </summary>
        internal bool                       IsDisposed { get { return (this.DeviceInfoSet == IntPtr.Zero); } }
        internal IntPtr                     DeviceInfoSet
        {
            get
            {
                if (_DeviceInfoSet.HasValue == false)
                {
                    _DeviceInfoSet = GetDeviceInfoSet();
                }

                return _DeviceInfoSet.Value;
            }
            private set
            {
                _DeviceInfoSet = value;
            }
        }

        #endregion Properties (internal)



        #region Constructors (internal)

        internal DeviceList() { }

        #endregion Constructors (internal)

        #region Destructors

        /// <summary>
        /// Releases the native set if Dispose was never called. An exception from Dispose is
        /// dropped here, since on the finalizer thread it would end the process.
        /// </summary>
        ~DeviceList()
        {
            try
            {
                this.Dispose();
            }
            catch
            {
            }
        }

        #endregion Destructors

        #region Methods (private)

        private static IntPtr GetDeviceInfoSet()
        {
            // SetupDiGetClassDevs function:
            //   https://msdn.microsoft.com/library/windows/hardware/ff551069
            //   (UWP apps should use the DevicePnpEnumerator)
            //   (UWP apps cannot use SetupDiGetClassDevs function)
            
            IntPtr infoSet = Win32Interop.SetupDiGetClassDevs(
                IntPtr.Zero, // guidClass - NULL so that all classes are enumerated
                null, // PCWSTR Enumerator - Optional.
                IntPtr.Zero, // HWND hwndParent - Optional.
                SetupDEVGETF.DIGCF_PRESENT |        // Present - Be default, SetupDiGetClassDevs returns a handle to a device information set that contains all installed devices that are associated with the system. The DIGCF_PRESENT flag filters the list to include only devices that are currently present on the system.
                SetupDEVGETF.DIGCF_ALLCLASSES);     // AllClasses - Return a list of installed devices for all device setup classes or registered device co-installers, not just those specified by the caller.

            // SetupDiGetClassDevs reports failure with INVALID_HANDLE_VALUE (-1), not zero.
            if (infoSet == new IntPtr(-1))
            {
                throw new Exception("Failed to get device information list.");
            }

            return infoSet;
        }

        #endregion Methods (private)
    }
}
