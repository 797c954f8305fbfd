/*
 * Walks every present device, printing its properties and marking with "*" those whose hardware
 * IDs match the first argument. It optionally enables or disables the matches before printing, so
 * the printed state is the new one, and afterwards installs the INF named after -install, relaying
 * the install log to the console.
 */
using System;
using System.Linq;
using Intel.Tools.DeviceManager;

namespace Intel.Example
{
    /// <summary>
    /// Lists the present devices and their properties, marks those that match a hardware ID,
    /// disables or enables them, and installs a driver package.
    ///
    ///   Example.exe [hardwareID [-disable | -enable]] [-install infFile]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A first argument that starts with "-" is a switch, not an ID; the ID is then null
            // and no device matches. For example, "Example.exe -install a.inf" only installs.
            string hardwareID = (args.Length > 0 && !args[0].StartsWith("-")) ? args[0] : null;
            // IndexOf gives -1 when -install is absent.
            int install = Array.IndexOf(args, "-install");
            // When both -enable and -disable are given, -enable wins; with neither, the enabled
            // state is left alone.
            bool? enable = args.Contains("-enable") ? true : args.Contains("-disable") ? (bool?)false : null;

            using (DeviceList devices = Device.GetList())
            {
                foreach (Device device in devices)
                {
                    bool matches = device.MatchesHardwareID(hardwareID);

                    if (matches && enable.HasValue)
                    {
                        device.IsEnabled = enable.Value;
                    }

                    Console.WriteLine("{0} {1}", matches ? "*" : " ", device.Description);
                    Console.WriteLine("    Friendly name:       {0}", device.FriendlyName);
                    Console.WriteLine("    Hardware IDs:        {0}", string.Join(", ", device.HardwareIDs));
                    Console.WriteLine("    Driver:              {0}", device.Driver);
                    Console.WriteLine("    Config flags:        0x{0:X}", device.ConfigFlags);
                    Console.WriteLine("    Enabled:             {0}", device.IsEnabled);
                    Console.WriteLine("    Failed installation: {0}", device.FailedInstallation);
                    Console.WriteLine("    Provider:            {0}", device.Provider);
                    Console.WriteLine("    Package:             {0}", device.PackageInfoName);
                }
            }

            // A trailing "-install" with no file after it is ignored.
            if (install >= 0 && install + 1 < args.Length)
            {
                bool needsReboot;
                string driverStorePath;

                // Console.WriteLine converts to ReceiveMessageDelegate through its string
                // overload, so each log line prints as it arrives.
                Driver.Install(args[install + 1], Console.WriteLine, out needsReboot, out driverStorePath);
                Console.WriteLine("Needs reboot: {0}", needsReboot);
                Console.WriteLine("Driver store path: {0}", driverStorePath);
            }

            return 0;
        }
    }
}
