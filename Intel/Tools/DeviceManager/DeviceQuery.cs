using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Intel.Tools.DeviceManager
{
    internal static class DeviceQuery
    {
        #region Helper functions

        #region Get
        
        /// <summary>
        /// Walks indices 0, 1, 2 and so on until SetupDiEnumDeviceInfo reports ERROR_NO_MORE_ITEMS
        /// (259).
        /// </summary>
        internal static DeviceList GetAllDevices()
        {
            const int ERROR_NO_MORE_ITEMS = 259;

            int enumDevInfo_Iteration = 0;
            SP_DEVINFO_DATA curDevInfoData;

            DeviceList deviceList = new DeviceList();

            while (true)
            {
                // Resets cbSize before each call, which SetupAPI requires to accept the struct.
                curDevInfoData = SP_DEVINFO_DATA.Empty();

                if (!Win32Interop.SetupDiEnumDeviceInfo(deviceList.DeviceInfoSet, enumDevInfo_Iteration, ref curDevInfoData))
                {
                    int lastErrorCode = Marshal.GetLastWin32Error();
                    if (lastErrorCode == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    else
                    {   // Unexpected error
                        // Releases the native set before throwing, since the caller never receives
                        // the list.
                        deviceList.Dispose();
                        throw new Win32Exception(lastErrorCode, "An error occurred when searching for drivers.");
                    }
                }

                // Leave it to the device to acquire the values only as needed.
                deviceList.Add(new Device(deviceList, curDevInfoData));

                enumDevInfo_Iteration++;
            }

            return deviceList;
        }

        /// <summary>
        /// Copies the struct out, calls with ref, and stores it back. A ref to a property is not
        /// allowed, and the API may update the struct.
        /// </summary>
        internal static object GetProperty(this Device device, DeviceRegistryProperty flags)
        {
            var devInfoData = device.DevInfoData;
            var value = GetProperty(device.DeviceInfoSet, ref devInfoData, (uint)flags);
            device.DevInfoData = devInfoData;
            return value;
        }

        internal static int GetPropertyInt(this Device device, DeviceRegistryProperty flags)
        {
            var devInfoData = device.DevInfoData;
            var value = GetPropertyInt(device.DeviceInfoSet, ref devInfoData, (uint)flags);
            device.DevInfoData = devInfoData;
            return value;
        }

        internal static string GetPropertyString(this Device device, DeviceRegistryProperty flags)
        {
            var devInfoData = device.DevInfoData;
            var value = GetPropertyString(device.DeviceInfoSet, ref devInfoData, (uint)flags);
            device.DevInfoData = devInfoData;
            return value;
        }
        

        /// <summary>
        /// Returns null when the device has no driver key name. The caller disposes the returned
        /// key.
        /// </summary>
        private static RegistryKey GetDriverKey(this Device device, bool writable = false)
        {
            if (_string.IsNullOrWhiteSpace(device.Driver) == false)
            {
                // Open the appropriate driver key
                //
                using (var rootKey = Registry.LocalMachine)
                {
                    return rootKey.OpenSubKey(@"System\CurrentControlSet\Control\Class\" + device.Driver, writable);
                }
            }

            return null;
        }

        internal static string GetProviderName(this Device device)
        {
            using (var key = GetDriverKey(device))
            {
                // A missing key or value gives an empty string, never null.
                return ((key == null) ? string.Empty : key.GetValue("ProviderName", string.Empty) as string);
            }
        }

        /// <summary>
        /// Returns the full path under %windir%\INF, or empty if there is no driver key or InfPath
        /// value. For example, oem12.inf becomes C:\Windows\INF\oem12.inf.
        /// </summary>
        internal static string GetInfPath(this Device device)
        {
            using (var key = GetDriverKey(device))
            {
                if (key == null)
                {
                    return string.Empty;
                }

                string infPath = key.GetValue("InfPath", string.Empty) as string;

                if (_string.IsNullOrWhiteSpace(infPath) == false)
                {
                    // The INF file is located in the Inf directory under the Windows directory. (In the file system, the INF directory under the Windows directory is a hard link to the oem\symbol subdirectory in the Inf directory.)
                    // https://msdn.microsoft.com/en-us/library/windows/hardware/ff547469.aspx#infpath

                    return _Path.Combine(_Path.GetWindowsDirectory(), "INF", infPath);
                }

                return string.Empty;
            }
        }

        internal static string GetPackageInfoName(this Device device)
        {
            string infPath = GetInfPath(device);

            if (File.Exists(infPath))
            {
                return GetPackageInfoName(infPath);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the Name value of the INF's [PackageInfo] section, or empty if the section or
        /// directive is absent.
        /// </summary>
        private static string GetPackageInfoName(string infPath)
        {
            // PackageInfo section: https://msdn.microsoft.com/en-us/library/windows/hardware/ff551403(v=vs.85).aspx
            //
            // Name directive: https://msdn.microsoft.com/en-us/library/windows/hardware/ff547491(v=vs.85).aspx
            //   Name = <Package-Name>
            //   Version = <Package-Version>
            //   Maintainer = <Name-of-person-responsible-for-the-package>
            //   Owner = <Organization-that-is-responsible-for-package-content>
            //   PackageType = <Driver-or-Installer>

            string name = string.Empty;

            using (StreamReader sr = new StreamReader(infPath))
            {
                string line;

                string regex_SectionHeader = @"^\s*\[\s*(.+)\s*\]\s*$";
                string regex_SectionPackageInfo = @"^\s*\[\s*PackageInfo\s*\]\s*$";
                // The lazy (.+?) leaves trailing spaces and an inline ';' comment out of the
                // captured name.
                string regex_SectionName = @"^\s*Name\s*=\s*(.+?)\s*(;.*)?$";

                // Search for the [PackageInfo] Section
                while (false == sr.EndOfStream)
                {
                    line = sr.ReadLine();

                    // If no header is found this loop reaches end of file, and the next loop reads
                    // nothing.
                    if (Regex.IsMatch(line, regex_SectionPackageInfo, RegexOptions.IgnoreCase))
                    {
                        break;
                    }
                }

                // Search for the Name directive. Stop searching when the next section is encountered.

                while (false == sr.EndOfStream)
                {
                    line = sr.ReadLine();

                    if (Regex.IsMatch(line, regex_SectionName, RegexOptions.IgnoreCase))
                    {
                        // "Name = Some Name" => "Some Name"
                        name = Regex.Match(line, regex_SectionName, RegexOptions.IgnoreCase).Groups[1].Value;
                        break;
                    }

                    // If we encounter any new section
                    if (Regex.IsMatch(line, regex_SectionHeader))
                    {
                        // The rest of the package info
                        break;
                    }
                }

                sr.Close();
            }

            return name;
        }

        /// <summary>
        /// Probes with a zero-size buffer to learn the value type, then reads it as an int or a
        /// string. Returns empty if the probe succeeds or the type is not listed.
        /// </summary>
        internal static object GetProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA devInfoData, uint flags)
        {
            IntPtr buffer = IntPtr.Zero;
            int bufferSize = 0;

            uint outPropertyType = 0;
            uint outRequiredSize = 0;

            if (false == Win32Interop.SetupDiGetDeviceRegistryProperty(
                deviceInfoSet, ref devInfoData, flags, out outPropertyType,
                buffer, bufferSize, out outRequiredSize))
            {
                switch ((RegistryValueKind)outPropertyType)
                {
                    case RegistryValueKind.DWord:
                        return GetPropertyInt(deviceInfoSet, ref devInfoData, flags);

                    case RegistryValueKind.Unknown:
                    case RegistryValueKind.String:
                    case RegistryValueKind.ExpandString:
                    case RegistryValueKind.Binary:
                    case RegistryValueKind.MultiString:
                    case RegistryValueKind.QWord:
                        // A value that the device lacks reads as null, and is empty here too.
                        return GetPropertyString(deviceInfoSet, ref devInfoData, flags) ?? string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses a two-call pattern: the first call with no buffer gets the required size, and the
        /// second call reads the value.
        /// </summary>
        internal static int GetPropertyInt(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA devInfoData, uint flags)
        {
            const int ERROR_INSUFFICIENT_BUFFER = 122;
            const int ERROR_INVALID_DATA = 13;
            
            byte[] buffer = null;
            int bufferSize = 0;

            uint outPropertyType = 0;
            uint outRequiredSize = 0;

            // SetupDiGetDeviceRegistryProperty function:
            //   https://msdn.microsoft.com/en-us/library/windows/hardware/ff551967(v=vs.85).aspx
            //
            //   Return value: "If the function fails you can get extended error information by calling GetLastError. For example, if you pass an undersized buffer in the PropertyBuffer parameter, the function sets RequiredSize to the size in bytes of the required buffer, the function returns FALSE, and GetLastError returns the error code ERROR_INSUFFICIENT_BUFFER."
            if (false == Win32Interop.SetupDiGetDeviceRegistryProperty(
                deviceInfoSet, ref devInfoData, flags, out outPropertyType,
                buffer, bufferSize, out outRequiredSize))
            {
                int lastErrorCode = Marshal.GetLastWin32Error();
                switch (lastErrorCode)
                {
                    case ERROR_INSUFFICIENT_BUFFER:
                        break;
                    // Returns 0 rather than throwing when the stored data is reported invalid.
                    case ERROR_INVALID_DATA:
                        // Error 13 - The data is invalid. We do not handle this properly - values may have different lengths.
                        return 0;
                    default:
                        throw new Win32Exception(lastErrorCode);
                }
            }

            // This time, allocate buffer that we can use
            bufferSize = (int)outRequiredSize;
            buffer = new byte[bufferSize];

            try
            {
                if (Win32Interop.SetupDiGetDeviceRegistryProperty(
                    deviceInfoSet, ref devInfoData, flags, out outPropertyType,
                    buffer, bufferSize, out outRequiredSize))
                {
                    // Copy buffer into object managed by caller
                    return BitConverter.ToInt32(buffer, 0);
                }

                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch { throw; }
        }

        /// <summary>
        /// Returns null for REG_NONE, a placeholder text for non-REG_SZ types, and empty for
        /// invalid data. Otherwise it returns the value read with a two-call buffer pattern.
        /// </summary>
        internal static string GetPropertyString(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA devInfoData, uint flags)
        {
            const int ERROR_INSUFFICIENT_BUFFER = 122;
            const int ERROR_INVALID_DATA = 13;

            IntPtr buffer = IntPtr.Zero;
            int bufferSize = 0;

            uint outPropertyType = 0;
            uint outRequiredSize = 0;

            // SetupDiGetDeviceRegistryProperty function:
            //   https://msdn.microsoft.com/en-us/library/windows/hardware/ff551967(v=vs.85).aspx
            //
            //   Return value: "If the function fails you can get extended error information by calling GetLastError. For example, if you pass an undersized buffer in the PropertyBuffer parameter, the function sets RequiredSize to the size in bytes of the required buffer, the function returns FALSE, and GetLastError returns the error code ERROR_INSUFFICIENT_BUFFER."
            if (false == Win32Interop.SetupDiGetDeviceRegistryProperty(
                deviceInfoSet, ref devInfoData, flags, out outPropertyType,
                buffer, bufferSize, out outRequiredSize))
            {
                const int REG_NONE = 0;
                const int REG_SZ = 1; // Unicode nul terminated string

                // The type is tested before GetLastWin32Error. Nothing here makes another Win32
                // call in between, so the error code is still the one from the probe.
                if (outPropertyType == REG_NONE)
                {
                    return null;
                }

                // Only plain strings are read; any other value type is reported by its name.
                if (outPropertyType != REG_SZ)
                {
                    return "   ~~~~~ " + (RegistryValueKind)outPropertyType + " ~~~~~";
                }

                int lastErrorCode = Marshal.GetLastWin32Error();
                switch (lastErrorCode)
                {
                    case ERROR_INSUFFICIENT_BUFFER:
                        break;
                    case ERROR_INVALID_DATA:
                        // Error 13 - The data is invalid. We do not handle this properly - values may have different lengths.
                        return string.Empty;
                    default:
                        throw new Win32Exception(lastErrorCode);
                }
            }

            // This time, allocate buffer that we can use
            bufferSize = (int)outRequiredSize;
            // This is unmanaged memory, so it is freed in finally even when the second call fails.
            buffer = Marshal.AllocHGlobal(bufferSize);

            try
            {
                if (Win32Interop.SetupDiGetDeviceRegistryProperty(
                    deviceInfoSet, ref devInfoData, flags, out outPropertyType,
                    buffer, bufferSize, out outRequiredSize))
                {
                    // Copy buffer into object managed by caller
                    return Marshal.PtrToStringAuto(buffer);
                }

                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch { throw; }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Reads every DeviceRegistryProperty value into a name-to-text map. A value that throws is
        /// recorded as an error marker instead of aborting the loop.
        /// </summary>
        internal static Dictionary<string, string> GetAllRegistryProperties(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA devInfoData)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();

            Type enumType = typeof(DeviceRegistryProperty);
            // The cast to int[] requires DeviceRegistryProperty to have an int underlying type.
            int[] enumValues = (int[])Enum.GetValues(enumType);

            foreach (int enumValue in enumValues)
            {
                string value;

                try
                {
                    value = GetProperty(deviceInfoSet, ref devInfoData, (uint)enumValue).ToString();
                }
                catch { value = " ~~~~~ Error! ~~~~~ "; }

                // Add throws if two enum members share a value, because GetName returns the same
                // key for both.
                properties.Add(Enum.GetName(enumType, enumValue), value);
            }

            return properties;
        }
        
        #endregion Get



        #region Set

        /// <summary>
        /// Writes the value as 4 little-endian bytes. Returns true on success and throws on
        /// failure, so false is never returned.
        /// </summary>
        internal static bool SetProperty(this Device device, int value, DeviceRegistryProperty flags)
        {
            if (device.IsDisposed)
            {
                throw new ObjectDisposedException("Cannot change config flags on the disposed object.");
            }

            var devInfoData = device.DevInfoData;
            var buffer = BitConverter.GetBytes(value);

            if (Win32Interop.SetupDiSetDeviceRegistryProperty(device.DeviceInfoSet, ref devInfoData, (uint)flags, buffer, buffer.Length))
            {
                device.DevInfoData = devInfoData;
                return true;
            }
            
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        
        internal static bool SetProperty(this Device device, string value, DeviceRegistryProperty flags)
        {
            if (device.IsDisposed)
            {
                throw new ObjectDisposedException("Cannot change property string on the disposed object.");
            }

            var devInfoData = device.DevInfoData;
            var buffer = Marshal.StringToHGlobalAuto(value);
            // The size includes the terminating null character. A null value throws here.
            var bufferSize = (value.Length + 1) * Marshal.SystemDefaultCharSize;

            try
            {
                if (Win32Interop.SetupDiSetDeviceRegistryProperty(device.DeviceInfoSet, ref devInfoData, (uint)flags, buffer, bufferSize))
                {
                    device.DevInfoData = devInfoData;
                    return true;
                }

                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        #endregion Set

        #region Hardware IDs

        /// <summary>
        /// Reads SPDRP_HARDWAREID (1), a REG_MULTI_SZ, and splits it into separate IDs.
        /// </summary>
        internal static string[] GetHardwareIDs(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA devInfoData)
        {
            const int ERROR_INSUFFICIENT_BUFFER = 122;
            const int ERROR_INVALID_DATA = 13;

            IntPtr buffer = IntPtr.Zero;
            int bufferSize = 0;
            
            uint SPDRP_HARDWAREID = 1;

            uint outPropertyType = (uint)DeviceRegistryPropertyDataType.REG_MULTI_SZ;
            uint outRequiredSize = 0;

            // SetupDiGetDeviceRegistryProperty function:
            //   https://msdn.microsoft.com/en-us/library/windows/hardware/ff551967(v=vs.85).aspx
            //
            //   Return value: "If the function fails you can get extended error information by calling GetLastError. For example, if you pass an undersized buffer in the PropertyBuffer parameter, the function sets RequiredSize to the size in bytes of the required buffer, the function returns FALSE, and GetLastError returns the error code ERROR_INSUFFICIENT_BUFFER."
            if (false == Win32Interop.SetupDiGetDeviceRegistryProperty(
                deviceInfoSet, ref devInfoData, SPDRP_HARDWAREID, out outPropertyType,
                buffer, bufferSize, out outRequiredSize))
            {
                int lastErrorCode = Marshal.GetLastWin32Error();
                switch (lastErrorCode)
                {
                    // Error 122 - Insufficient buffer
                    case ERROR_INSUFFICIENT_BUFFER:
                        break;
                    // Error 13 - The data is invalid. We do not handle this properly - values may have different lengths.
                    case ERROR_INVALID_DATA:
                        // Invalid data gives an empty array, so MatchesHardwareID returns false
                        // instead of throwing.
                        return new string[0];
                    default:
                        throw new Win32Exception(lastErrorCode);
                }
            }

            // This time, allocate buffer that we can use
            bufferSize = (int)outRequiredSize;
            buffer = Marshal.AllocHGlobal(bufferSize);

            try
            {
                if (Win32Interop.SetupDiGetDeviceRegistryProperty(
                    deviceInfoSet, ref devInfoData, SPDRP_HARDWAREID, out outPropertyType,
                    buffer, bufferSize, out outRequiredSize))
                {
                    // Copy buffer into object managed by caller
                    return PtrToStringArrayAuto(buffer);
                }

                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch { throw; }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// The buffer holds strings separated by null characters and ends with an empty string. The
        /// loop stops at the first empty string.
        /// </summary>
        private static string[] PtrToStringArrayAuto(IntPtr buffer)
        {
            int nextStringOffset = 0;
            string nextString = string.Empty;

            List<string> strings = new List<string>();

            // Get all strings in the memory buffer
            while (false == string.IsNullOrEmpty(nextString = Marshal.PtrToStringAuto(
                _IntPtr.Offset(buffer, nextStringOffset))))
            {
                strings.Add(nextString);

                // Move to the next string!
                nextStringOffset += (nextString.Length + 1) * Marshal.SystemDefaultCharSize; // Seek past two-byte-aligned null terminator
            }

            return strings.ToArray();
        }

        #endregion Hardware IDs

        #endregion Helper functions
    }
}
