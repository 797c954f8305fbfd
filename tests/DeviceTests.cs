/*
 * Exercises the DeviceManager library against a per-test copy of a sample device table and an
 * empty driver store folder. The constructor points the two environment variables at them, and
 * Dispose deletes the folder. The tests cover reading device properties, hardware-ID matching,
 * writing enabled state and friendly name so that a new list sees them, failure when the table is
 * missing, reading package name and provider through the registry driver key and an INF, and
 * installing packages with the DIFxAPI log collected into a list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Intel.Tools.DeviceManager;
using Microsoft.Win32;
using Xunit;

// The stand-ins read their table and store from environment variables, which the whole process
// shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.Tests
{
    /// <summary>
    /// The library's device and driver jobs, on a copy of the sample device table.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder and a
        /// freshly set pair of variables.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public DeviceTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "store"));
            // The sample table is read from the working folder and copied, so tests that write
            // devices never change the sample itself.
            File.Copy("devices.txt", Path.Combine(folder, "devices.txt"));
            Environment.SetEnvironmentVariable("SETUPAPI_DEVICE_TABLE", Path.Combine(folder, "devices.txt"));
            Environment.SetEnvironmentVariable("DIFXAPI_DRIVER_STORE", Path.Combine(folder, "store"));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string WriteInf(string name, params string[] lines)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// The library's log lines are gathered through List.Add, which converts to the message
        /// delegate.
        /// </summary>
        private List<string> Install(string infFile, out string driverStorePath)
        {
            var log = new List<string>();
            bool needsReboot;
            Driver.Install(infFile, log.Add, out needsReboot, out driverStorePath);
            // Every install in these tests is expected not to need a reboot; a test that expects
            // one cannot use this helper.
            Assert.False(needsReboot);
            return log;
        }

        [Fact]
        public void GetList_ReadsTheDevicesAndTheirProperties()
        {
            using (DeviceList devices = Device.GetList())
            {
                // The copied table holds four devices, and the asserts below depend on their
                // order.
                Assert.Equal(4, devices.Count);

                Device ethernet = devices[0];
                Assert.Equal("Ethernet Controller", ethernet.Description);
                Assert.Equal("Ethernet", ethernet.FriendlyName);
                Assert.Equal(@"{4d36e972-e325-11ce-bfc1-08002be10318}\0001", ethernet.Driver);
                Assert.Equal(3, ethernet.HardwareIDs.Length);
                Assert.Equal(@"PCI\VEN_8086&DEV_15B8", ethernet.HardwareIDs[2]);
                Assert.True(ethernet.IsEnabled);
                Assert.False(ethernet.FailedInstallation);

                // A missing property reads as null, as FriendlyName and Driver do here, while
                // devices[2].Provider is an empty string, so both cases are checked.
                Assert.Null(devices[1].FriendlyName);
                Assert.Equal(0x1, devices[1].ConfigFlags);
                Assert.False(devices[1].IsEnabled);

                Assert.Null(devices[2].Driver);
                Assert.True(devices[2].FailedInstallation);
                Assert.True(devices[2].IsEnabled);
                Assert.Equal(string.Empty, devices[2].Provider);
                Assert.False(devices[2].HasValidInfPath);
            }
        }

        [Fact]
        public void MatchesHardwareID_FindsTheDevicesWithThatID()
        {
            using (DeviceList devices = Device.GetList())
            {
                var matches = devices.Where(device => device.MatchesHardwareID(@"PCI\VEN_8086&DEV_1912"));

                Assert.Equal(new[] { "Display Adapter" }, matches.Select(device => device.Description));
            }
        }

        [Fact]
        public void MatchesHardwareID_Rules()
        {
            using (DeviceList devices = Device.GetList())
            {
                // Matching, as these cases expect, compares enumerator, vendor and device parts
                // without regard to case and ignores SUBSYS and REV.
                Device ethernet = devices[0];

                // The same ID in another case.
                Assert.True(ethernet.MatchesHardwareID(@"pci\ven_8086&dev_15b8&subsys_86721043&rev_31"));
                // The same enumerator, vendor and device with other SUBSYS and REV parts.
                Assert.True(ethernet.MatchesHardwareID(@"PCI\VEN_8086&DEV_15B8&SUBSYS_00000000&REV_99"));
                // Another device, enumerator or vendor.
                Assert.False(ethernet.MatchesHardwareID(@"PCI\VEN_8086&DEV_15B9"));
                Assert.False(ethernet.MatchesHardwareID(@"USB\VEN_8086&DEV_15B8"));
                Assert.False(ethernet.MatchesHardwareID(@"PCI\VEN_10EC&DEV_15B8"));
                // Blank never matches.
                Assert.False(ethernet.MatchesHardwareID(null));
                Assert.False(ethernet.MatchesHardwareID("  "));
            }
        }

        [Fact]
        public void IsEnabled_DisablingIsSeenByANewList()
        {
            using (DeviceList devices = Device.GetList())
            {
                // Both writes go through the first list, which is disposed before the next list
                // reads the table back.
                devices[0].IsEnabled = false;
                devices[0].FriendlyName = "Renamed";
            }

            using (DeviceList devices = Device.GetList())
            {
                Assert.False(devices[0].IsEnabled);
                // Disabling is expected to show as ConfigFlags 0x1, the same value the table gives
                // the already disabled devices[1].
                Assert.Equal(0x1, devices[0].ConfigFlags);
                Assert.Equal("Renamed", devices[0].FriendlyName);

                devices[1].IsEnabled = true;
            }

            using (DeviceList devices = Device.GetList())
            {
                Assert.True(devices[1].IsEnabled);
            }
        }

        [Fact]
        public void GetList_ThrowsWhenTheDeviceTableCannotBeRead()
        {
            // The change affects only this test, because the next test's constructor sets the
            // variable again.
            Environment.SetEnvironmentVariable("SETUPAPI_DEVICE_TABLE", Path.Combine(folder, "missing.txt"));

            var exception = Assert.Throws<Exception>(() => Device.GetList());
            Assert.Equal("Failed to get device information list.", exception.Message);

            // A failed list's finalizer asks for a set again and fails too; on the finalizer
            // thread an exception would end the process, which the test host would not show.
            object list = Activator.CreateInstance(typeof(DeviceList), true);
            // Invoking Finalize through reflection runs it on the test thread, so a throw would
            // surface as a TargetInvocationException and fail the test visibly. The list is built
            // through its non-public constructor while the variable still names the missing file.
            list.GetType().GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, null);
        }

        [Fact]
        public void PackageInfoName_ReadsTheInfThatTheDriverKeyNames()
        {
            Directory.CreateDirectory(Path.Combine(folder, "INF"));
            // Only the Name under [PackageInfo] should count, trimmed: "Name = Network Package   "
            // gives "Network Package", and the Name under [Version] is ignored.
            File.WriteAllLines(Path.Combine(folder, "INF", "oem7.inf"), new[]
            {
                "[PackageInfo]",
                "Name = Network Package   ",
                "[Version]",
                "Name = Not This"
            });
            // The INF is placed under windir\INF, with windir pointed at the test folder.
            Environment.SetEnvironmentVariable("windir", folder);

            // The key path ends with the driver key that devices[0].Driver holds in the first
            // test, which is how the device finds InfPath and ProviderName.
            string keyPath = @"System\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\0001";
            // Writing under HKLM needs rights to that hive, so this test needs a run with those
            // rights.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue("InfPath", "oem7.inf");
                key.SetValue("ProviderName", "Network Provider");
            }

            try
            {
                using (DeviceList devices = Device.GetList())
                {
                    Assert.True(devices[0].HasValidInfPath);
                    Assert.Equal("Network Package", devices[0].PackageInfoName);
                    Assert.Equal("Network Provider", devices[0].Provider);
                }
            }
            finally
            {
                // Passing false lets the delete pass quietly when the key is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
            }
        }

        [Fact]
        public void Install_RelaysTheLogAndReturnsTheDriverStorePath()
        {
            // The model line lists the Ethernet controller's hardware ID; the text after ";" is an
            // INF comment.
            string inf = WriteInf("net.inf", "[Models]", @"%Desc% = Install, PCI\VEN_8086&DEV_15B8 ; ethernet");
            string driverStorePath;

            List<string> log = Install(inf, out driverStorePath);

            // The package is expected to land in the store folder under its own file name.
            Assert.Equal(Path.Combine(folder, "store", "net.inf"), driverStorePath);
            Assert.True(File.Exists(driverStorePath));
            Assert.Contains(log, line => line.StartsWith("DIFX: Success ") && line.Contains("Installed driver package"));
            Assert.Contains("DriverPackageInstall return code: 0x00000000 Success", log);
            Assert.DoesNotContain(log, line => line.Contains("not a fatal error"));
        }

        [Fact]
        public void Install_PackageWithNoMatchingDeviceIsNotAFatalError()
        {
            // This package names a hardware ID that no listed device is expected to have.
            string inf = WriteInf("other.inf", "[Models]", @"%Desc% = Install, PCI\VEN_10EC&DEV_8168");
            string driverStorePath;

            List<string> log = Install(inf, out driverStorePath);

            // That result is logged as non-fatal, and the package is still stored.
            Assert.Contains("Device not found (0xE000020B) is not a fatal error...ignoring.", log);
            Assert.Equal(Path.Combine(folder, "store", "other.inf"), driverStorePath);
        }

        [Fact]
        public void Install_MissingInfThrows()
        {
            string driverStorePath;

            var exception = Assert.Throws<Exception>(() => Install(Path.Combine(folder, "missing.inf"), out driverStorePath));

            // The failure comes out as a plain Exception wrapping a Win32Exception that carries
            // the native code.
            Assert.Equal(2, Assert.IsType<Win32Exception>(exception.InnerException).NativeErrorCode);
        }
    }
}
