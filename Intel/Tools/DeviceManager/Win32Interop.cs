/*
 * Declares the SetupAPI and DIFxAPI entry points, the SP_DEVINFO_DATA struct and the constant sets
 * passed to them. SetupAPI is used as a sequence: get a device information set, enumerate its
 * members by index into SP_DEVINFO_DATA, read or write their registry properties, then destroy the
 * set. Driver packages are installed and located through DIFxAPI, whose log events reach a
 * registered callback.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Intel.Tools.DeviceManager
{
    /// <summary>
    /// P/Invoke declarations for setupapi.dll and difxapi.dll. Strings are the platform's Auto
    /// strings, matching the Marshal.*Auto calls of the callers.
    /// </summary>
    internal static class Win32Interop
    {
        #region setupapi.dll

        /// <summary>
        /// Failure returns INVALID_HANDLE_VALUE (-1), not IntPtr.Zero, and SetLastError lets
        /// Marshal.GetLastWin32Error give the reason. With DIGCF_ALLCLASSES the class GUID may be
        /// IntPtr.Zero.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr hwndParent, SetupDEVGETF flags);

        /// <summary>
        /// Members are read by index 0, 1, 2 and so on; the call returns false once the index
        /// passes the last device.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// This overload accepts IntPtr.Zero with a size of 0, so a call can fail on purpose just
        /// to learn requiredSize in bytes.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property, out uint propertyRegDataType, IntPtr propertyBuffer, int propertyBufferSize, out uint requiredSize);

        /// <summary>
        /// Strings come back in the platform's wide encoding; a REG_MULTI_SZ value is a series of
        /// null-terminated strings ended by an extra null.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property, out uint propertyRegDataType, byte[] propertyBuffer, int propertyBufferSize, out uint requiredSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiSetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property, byte[] propertyBuffer, int propertyBufferSize);

        /// <summary>
        /// This overload lets a caller pass IntPtr.Zero as the buffer, which SetupAPI treats as
        /// removing the property.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiSetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property, IntPtr propertyBuffer, int propertyBufferSize);

        /// <summary>
        /// Each set returned by SetupDiGetClassDevs must be passed here once.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        #endregion setupapi.dll

        #region difxapi.dll

        /// <summary>
        /// Receives DIFxAPI's log events while a callback is registered.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Auto)]
        internal delegate void DifxApiLogCallback(DifxApiLog eventType, int errorCode, string eventDescription, IntPtr callbackContext);

        /// <summary>
        /// The result is the error code itself, 0 on success, so no last-error is read; the out
        /// bool is marshalled as a 4-byte BOOL.
        /// </summary>
        [DllImport("difxapi.dll", CharSet = CharSet.Auto)]
        internal static extern int DriverPackageInstall(string driverPackageInfPath, int flags, IntPtr installerInfo, out bool needReboot);

        /// <summary>
        /// numOfChars holds the buffer's size in characters on entry, and the required size on
        /// return.
        /// </summary>
        [DllImport("difxapi.dll", CharSet = CharSet.Auto)]
        internal static extern int DriverPackageGetPath(string driverPackageInfPath, StringBuilder destInfPath, out int numOfChars);

        /// <summary>
        /// Native code keeps only a function pointer, so the delegate must stay referenced from
        /// managed code for as long as it is registered, or the garbage collector may free it.
        /// </summary>
        [DllImport("difxapi.dll", CharSet = CharSet.Auto)]
        internal static extern void DIFXAPISetLogCallback(DifxApiLogCallback logCallback, IntPtr callbackContext);

        #endregion difxapi.dll
    }

    /// <summary>
    /// Sequential layout keeps the fields in the native order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;

        /// <summary>
        /// SetupAPI accepts the struct only when cbSize holds its size.
        /// </summary>
        public static SP_DEVINFO_DATA Empty()
        {
            SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
            // Sizes come to 32 bytes in a 64-bit process (4 + 16 + 4, then padding so the IntPtr
            // sits on an 8-byte boundary) and 28 in a 32-bit one.
            devInfoData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            return devInfoData;
        }
    }

    /// <summary>
    /// The SPDRP_* values of SetupDiGetDeviceRegistryProperty.
    /// </summary>
    internal enum DeviceRegistryProperty
    {
        DeviceDesc = 0x00,
        Driver = 0x09,
        ConfigFlags = 0x0A,
        FriendlyName = 0x0C
    }

    internal enum DeviceRegistryPropertyDataType
    {
        REG_MULTI_SZ = 7
    }

    [Flags]
    internal enum SetupDEVGETF
    {
        /// <summary>
        /// The flags combine; 0x02 | 0x04 = 0x06 asks for present devices of every class.
        /// </summary>
        DIGCF_PRESENT = 0x02,
        DIGCF_ALLCLASSES = 0x04
    }

    [Flags]
    internal enum DriverPackageInstallFlags
    {
        /// <summary>
        /// DriverPackageInstall takes a plain int, so these flags are cast; Force | LegacyMode is
        /// 0x14.
        /// </summary>
        Force = 0x04,
        LegacyMode = 0x10
    }

    /// <summary>
    /// The DIFXAPI_LOG event types.
    /// </summary>
    internal enum DifxApiLog
    {
        Success = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }
}
