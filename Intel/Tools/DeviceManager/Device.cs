/*
 * Represents one entry of the native device information set owned by a DeviceList and exposes its
 * registry properties. Each property is read on first access through the DeviceQuery extension
 * methods and cached in a nullable field until RefreshProperties clears it. Setters write through
 * SetProperty, which throws on failure, so the cache changes only after a successful write. Native
 * calls take SP_DEVINFO_DATA by ref, so it is copied into a local, passed, and written back.
 * Hardware IDs match when they are equal ignoring case, or when their enumerator, vendor and
 * device parts are equal.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Intel.Tools.DeviceManager
{
    public class Device
    {
        #region Fields (private)

        private string                  _FriendlyName = null;
        private string                  _Description = null;
        private string                  _Provider = null;
        private bool?                   _HasValidInfPath = null;
        private string                  _PackageInfoName = null;
        private string                  _Driver = null;
        private int?                    _ConfigFlags = null;
        private bool?                   _IsEnabled = null;
        private string[]                _HardwareIDs = null;
        private bool?                   _FailedInstallation = null;

        #endregion Fields (private)

        #region Properties (internal)

        internal DeviceList             DeviceList { get; private set; }
        /// <summary>
        /// Delegates to the owning list, where the first access creates the native set.
        /// </summary>
        internal IntPtr                 DeviceInfoSet { get { return DeviceList.DeviceInfoSet; } }
        /// <summary>
        /// True once the list has set its handle to zero in Dispose.
        /// </summary>
        internal bool                   IsDisposed { get { return DeviceList.IsDisposed; } }
        /// <summary>
        /// Identifies this device within the set. Native calls may update it, so it is written back
        /// after each one.
        /// </summary>
        internal SP_DEVINFO_DATA        DevInfoData { get; set; }

        #endregion Properties (internal)

        #region Properties (public)

        public string FriendlyName
        {
            get
            {
                if (_FriendlyName == null)
                {
                    // Returns null when the device lacks the property, so the field stays null and
                    // the next access reads it again.
                    _FriendlyName = this.GetPropertyString(DeviceRegistryProperty.FriendlyName);
                }

                return _FriendlyName;
            }
            set
            {
                // An unchanged value skips the native write. SetProperty throws rather than return
                // false, so a failed write leaves the cache as it was.
                if (_FriendlyName != value)
                {
                    if (this.SetProperty(value, DeviceRegistryProperty.FriendlyName))
                    {
                        _FriendlyName = value;
                    }
                }
            }
        }

        public string Description
        {
            get
            {
                if (_Description == null)
                {
                    _Description = this.GetPropertyString(DeviceRegistryProperty.DeviceDesc);
                }

                return _Description;
            }
            set
            {
                if (_Description != value)
                {
                    if (this.SetProperty(value, DeviceRegistryProperty.DeviceDesc))
                    {
                        _Description = value;
                    }
                }
            }
        }

        public string Provider
        {
            get
            {
                if (_Provider == null)
                {
                    // Reads ProviderName from the driver's class key, which is found through the
                    // Driver property. The result is empty when there is no driver key.
                    _Provider = this.GetProviderName();
                }

                return _Provider;
            }
        }

        public bool HasValidInfPath
        {
            get
            {
                if (_HasValidInfPath.HasValue == false)
                {
                    // GetInfPath returns an empty string when there is no driver key or InfPath
                    // value, and File.Exists of that is false.
                    _HasValidInfPath = File.Exists(DeviceQuery.GetInfPath(this));
                }
                
                return _HasValidInfPath.Value;
            }
        }

        public string PackageInfoName
        {
            get
            {
                if (_PackageInfoName == null)
                {
                    // Empty when the INF file is missing; otherwise the Name value from its
                    // [PackageInfo] section, or empty if there is none.
                    _PackageInfoName = DeviceQuery.GetPackageInfoName(this);
                }

                return _PackageInfoName;
            }
        }

        public string Driver
        {
            get
            {
                if (_Driver == null)
                {
                    _Driver = this.GetPropertyString(DeviceRegistryProperty.Driver);
                }

                return _Driver;
            }
            set
            {
                if (_Driver != value)
                {
                    if (this.SetProperty(value, DeviceRegistryProperty.Driver))
                    {
                        _Driver = value;
                    }
                }
            }
        }

        public int ConfigFlags
        {
            get
            {
                if (_ConfigFlags.HasValue == false)
                {
                    // GetPropertyInt returns 0 when the native call reports invalid data, which
                    // then reads as enabled and not failed.
                    _ConfigFlags = this.GetPropertyInt(DeviceRegistryProperty.ConfigFlags);
                }

                return _ConfigFlags.Value;
            }
            // Only IsEnabled writes the flags.
            private set
            {
                // A null cache compares unequal to any int, so a write with nothing cached always
                // goes to the device.
                if (_ConfigFlags != value)
                {
                    if (this.SetProperty(value, DeviceRegistryProperty.ConfigFlags))
                    {
                        _ConfigFlags = value;
                        // Clears the derived state so the next read computes it from the new
                        // flags.
                        _IsEnabled = null;
                    }
                }
            }
        }

        public bool IsEnabled
        {
            get
            {
                if (_IsEnabled.HasValue == false)
                {
                    int CONFIGFLAG_DISABLED = 0x001;
                    
                    // Bit 0x001 set means disabled: flags 0x41 give false, and flags 0x40 give
                    // true.
                    _IsEnabled = !(CONFIGFLAG_DISABLED == (CONFIGFLAG_DISABLED & this.ConfigFlags));
                }
                
                return _IsEnabled.Value;
            }
            set
            {
                // Reads, and caches, the current flags so only the disabled bit changes.
                int value_configFlags = this.ConfigFlags;

                int CONFIGFLAG_DISABLED = 0x001;

                bool is_enabled = !(CONFIGFLAG_DISABLED == (CONFIGFLAG_DISABLED & value_configFlags));

                if (is_enabled != value)
                {
                    // Example: flags 0x41 with value true become 0x40, and flags 0x40 with value
                    // false become 0x41.
                    if (value)
                    {
                        // Enable
                        
                        value_configFlags &= ~CONFIGFLAG_DISABLED;
                    }
                    else
                    {
                        // Disable
                        
                        value_configFlags |= CONFIGFLAG_DISABLED;
                    }

                    // This function will reset _IsEnabled to null if successful.
                    this.ConfigFlags = value_configFlags;
                    // The ConfigFlags setter cleared this cache, so the written value is stored
                    // again. If the write throws, this line is not reached.
                    _IsEnabled = value;
                }
            }
        }

        public string[] HardwareIDs
        {
            get
            {
                if (_HardwareIDs == null)
                {
                    // A property cannot be passed by ref, so the struct goes through a local and
                    // is written back afterwards.
                    SP_DEVINFO_DATA devInfoData = this.DevInfoData;
                    // Yields an empty array when the native call reports invalid data.
                    _HardwareIDs = DeviceQuery.GetHardwareIDs(this.DeviceInfoSet, ref devInfoData);
                    this.DevInfoData = devInfoData;
                }

                return _HardwareIDs;
            }
        }

        public bool FailedInstallation
        {
            get
            {
                if (_FailedInstallation.HasValue == false)
                {
                    int CONFIGFLAG_FAILEDINSTALL = 0x040;

                    // True when bit 0x040 is set: flags 0x41 give true.
                    _FailedInstallation = (CONFIGFLAG_FAILEDINSTALL == (this.ConfigFlags & CONFIGFLAG_FAILEDINSTALL));
                }

                return _FailedInstallation.Value;
            }
        }

        #endregion Properties (public)
        
        #region Constructors (internal)

        /// <summary>
        /// The device keeps the list to reach its native set, so the list must stay undisposed
        /// while properties are read or written.
        /// </summary>
        internal Device(DeviceList deviceList, SP_DEVINFO_DATA devInfoData)
        {
            this.DeviceList = deviceList;
            this.DevInfoData = devInfoData;
        }

        #endregion Constructors (internal)

        #region Methods (public static)

        public static DeviceList GetList()
        {
            // Lists devices present now across all setup classes. The returned list owns the
            // native set and is IDisposable.
            return DeviceQuery.GetAllDevices();
        }

        #endregion Methods (public static)

        #region Methods (public)

        /// <summary>
        /// Properties cache previous values for performance. If you want a
        /// device to search for new values on the next request, you may use
        /// this method to reset the values before retrieving them again.
        /// </summary>
        public void RefreshProperties()
        {
            // Only cached values are dropped; the list and DevInfoData stay.
            _FriendlyName = null;
            _Description = null;
            _Provider = null;
            _HasValidInfPath = null;
            _PackageInfoName = null;
            _Driver = null;
            _ConfigFlags = null;
            _IsEnabled = null;
            _HardwareIDs = null;
            _FailedInstallation = null;
        }

        public bool MatchesHardwareID(string hardwareID)
        {
            // A blank query returns false without reading HardwareIDs.
            if (_string.IsNullOrWhiteSpace(hardwareID) == false)
            {
                // Blank device IDs are skipped, and the first match returns true.
                foreach (string deviceHardwareID in HardwareIDs.Where(hwID => (_string.IsNullOrWhiteSpace(hwID) == false)))
                {
                    if (HardwareIDsMatch(hardwareID, deviceHardwareID))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion Methods (public)


        #region Helpers (private static)

        private static bool HardwareIDsMatch(string queryHardwareID, string actualHardwareID)
        {
            StringComparison sc = StringComparison.InvariantCultureIgnoreCase;

            // An exact match, ignoring case, needs no parsing.
            if (queryHardwareID.Equals(actualHardwareID, sc))
            {
                return true;
            }

            string qHwID_Enumerator;
            string qHwID_VendorID;
            string qHwID_DeviceID;
            string actualHwID_Enumerator;
            string actualHwID_VendorID;
            string actualHwID_DeviceID;

            // Both IDs must parse. If either lacks the VEN_/DEV_ form, only the exact match above
            // could have succeeded.
            if ((TryGetHardwareIDParts(queryHardwareID, out qHwID_Enumerator, out qHwID_VendorID, out qHwID_DeviceID) == false) ||
                (TryGetHardwareIDParts(actualHardwareID, out actualHwID_Enumerator, out actualHwID_VendorID, out actualHwID_DeviceID) == false))
            {
                return false;
            }

            // Anything after the device ID is ignored: PCI\VEN_ABCD&DEV_1234 matches
            // pci\ven_abcd&dev_1234&REV_02.
            return (qHwID_Enumerator.Equals(actualHwID_Enumerator, sc) &&
                    qHwID_VendorID.Equals(actualHwID_VendorID, sc) &&
                    qHwID_DeviceID.Equals(actualHwID_DeviceID, sc));
        }

        private static bool TryGetHardwareIDParts(string hardwareID, out string enumerator, out string vendorID, out string deviceID)
        {
            string regex_hex = "[a-fA-F0-9]";
            // An enumerator, a backslash, VEN_ and a word, then &DEV_ and four hex digits. The
            // pattern is not anchored, so other text may come before or after it.
            string regex_hardwareID = @"(\w+)\\VEN_(\w+)&DEV_(" + regex_hex + "{4})";

            var matches = Regex.Matches(hardwareID, regex_hardwareID, RegexOptions.IgnoreCase);

            // An ID that holds the pattern twice is rejected. A successful match always has four
            // groups: the whole match plus three captures.
            if ((matches.Count == 1) &&
                (matches[0].Groups.Count == 4))
            {
                enumerator = matches[0].Groups[1].Value;
                vendorID = matches[0].Groups[2].Value;
                deviceID = matches[0].Groups[3].Value;

                return true;
            }

            // Out parameters must be set on every path, and callers ignore them when false is
            // returned.
            enumerator = null;
            vendorID = null;
            deviceID = null;

            return false;
        }

        #endregion Helpers (private static)
    }
}
