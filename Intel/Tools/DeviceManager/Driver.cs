using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Intel.Tools.DeviceManager
{
    /// <summary>
    /// Installs driver packages through DIFxAPI. Message is static, so concurrent Install calls
    /// share one handler.
    /// </summary>
    public static class Driver
    {
        private const string DifxKeyPath = @"Software\Intel\Difx64";
        /// <summary>
        /// Force together with LegacyMode gives 0x14, which is 20 as passed to difx64.exe.
        /// </summary>
        private const DriverPackageInstallFlags Flags = DriverPackageInstallFlags.Force | DriverPackageInstallFlags.LegacyMode;
        /// <summary>
        /// This field is not read or written by anything here.
        /// </summary>
        private static int counter = 0;

        private static MessageHandler Message { get; set; }

        /// <param name="infFile">Absolute path to the .inf setup file.</param>
        /// <param name="needsReboot">
        /// TRUE - A restart is necessary to configure the target system correctly. DriverPackageInstall will prompt the user to restart immediately.
        /// FALSE - DriverPackageInstall did not prompt the user to restart and the target system might or might not be configured correctly depending on the context.
        /// </param>
        public static void Install(string infFile, ReceiveMessageDelegate log, out bool needsReboot, out string driverStorePath)
        {
            // The handler is disposed when the using block ends, even if the install throws.
            using (Message = new MessageHandler(log))
            {
                CallDifxAPI(infFile, out needsReboot, out driverStorePath);
            }

            // This line is skipped when an exception occurs, so Message keeps a disposed handler
            // until the next Install.
            Message = null;
        }

        private static void CallDifxAPI(string infFile, out bool needsReboot, out string driverStorePath)
        {
            // The callback is unregistered in finally, so it never outlives this call.
            Message.RegisterDifxCallback();

            try
            {
                int returnCode_DriverPackageInstall = DriverPackageInstall(infFile, out needsReboot);

                CheckReturnCode_DriverPackageInstall(returnCode_DriverPackageInstall);

                // Runs only after the install code was accepted, because the check throws on any
                // other code.
                int returnCode_DriverPackageGetPath = DriverPackageGetPath(infFile, out driverStorePath);

                CheckReturnCode_DriverPackageGetPath(returnCode_DriverPackageGetPath);
            }
            catch
            {
                throw;
            }
            finally
            {
                Message.UnregisterDifxCallback();
            }
        }

        private static void CallDifx64exe(string infFile, out bool needsReboot, out string driverStorePath)
        {
            // -DriverInf "<.inf path>" -Flags 20 -KeyPath "Software\...\Difx64"
            //
            // Flags:
            //      Value       Symbol
            //     ==========  ============================
            //      0x00000004  DRIVER_PACKAGE_FORCE
            //      0x00000010  DRIVER_PACKAGE_LEGACY_MODE
            //      0x00000014  Total Force + Legacy

            int returnCode_Difx64exe;

            StringBuilder sb = new StringBuilder();

            string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "difx64.exe");
            sb.AppendFormat("-DriverInf {0}", infFile.WithQuotes());
            sb.AppendFormat(" -Flags {0}", (int)(Flags));
            sb.AppendFormat(" -KeyPath {0}", DifxKeyPath.WithQuotes());

            Message.Relay("Executing command: {0} {1}", exe, sb.ToString());
            RunProcessAndWait(exe, sb.ToString());

            // difx64.exe reports its results through the registry key, not through its exit code.
            GetDifx64exeKeyValuesAndDelete(out needsReboot, out driverStorePath, out returnCode_Difx64exe);
            
            // Exit Code
            // https://msdn.microsoft.com/en-us/library/ff553775(v=vs.85).aspx
            // 
            // -536870389  ERROR_NO_SUCH_DEVINST - A device instance does not exist with the requested instance identifier.
            // -536870140  ERROR_ENVVAR_NOT_FOUND - SetupCopyOEMInf returns an error
            //   0         No error
            // 259         Driver Package installed successfully

            CheckReturnCode_DriverPackageInstall(returnCode_Difx64exe);
        }

        private static void GetDifx64exeKeyValuesAndDelete(out bool needsReboot, out string driverStorePath, out int returnCode)
        {
            // Quiet mode Difx registry keys
            // https://msdn.microsoft.com/en-us/library/ff552337.aspx#deprecated_and_removed_features_for_windows_10
            //
            // https://msdn.microsoft.com/en-us/library/ff553746(v=vs.85).aspx
            // "/KeyPath registry_path - At the end of the installation, Difx64 adds two values to the subkey DifxKeyPath of HKEY_LOCAL_MACHINE:
            //     -  In Reboot, Difx64 sets Yes if a restart is necessary, No otherwise.
            //     -  In DriverPath, Difx64 sets the path where the driver store created the driver packages."
            // (Exit code)
            // - "When Difx64 completes, it places the following string values in the registry at the location specified by the /KeyPath argument: ... Difx64Return, which specifies the return code of the last API call."

            Message.Relay("Reading Difx registry key values");

            string reboot, difx64Return, driverPath;
            // OpenSubKey returns null if the key is missing, and the GetValue extension would then
            // throw.
            using (RegistryKey difxKey = Registry.LocalMachine.OpenSubKey(DifxKeyPath, true))
            {
                reboot = difxKey.GetValueOrEmptyString("Reboot");
                driverPath = difxKey.GetValueOrEmptyString("DriverPath");
                difx64Return = difxKey.GetValueOrEmptyString("Difx64Return");
            }

            Message.Relay("Deleting Difx registry key");
            // The key is deleted so that stale values are not read on a later run. Passing false
            // ignores a missing key.
            Registry.LocalMachine.DeleteSubKey(DifxKeyPath, false);


            needsReboot = reboot.Equals("yes", StringComparison.InvariantCultureIgnoreCase);
            driverStorePath = driverPath;
            // A missing or non-numeric return value is treated as success (0).
            if (false == int.TryParse(difx64Return, out returnCode))
            {
                returnCode = 0;
            }
        }

        /// <summary>
        /// Accepts 0, 0x103 (259), ERROR_NO_SUCH_DEVINST and ERROR_ENVVAR_NOT_FOUND. Any other code
        /// throws, with the Win32 error as the inner exception.
        /// </summary>
        private static void CheckReturnCode_DriverPackageInstall(int returnCode)
        {
            Message.Relay("DriverPackageInstall return code: {0}", Win32Error.GetMessage(returnCode));

            const int NO_ERROR = 0;
            const int ERROR_NO_SUCH_DEVINST = -536870389; // A device instance does not exist with the requested instance identifier. Some installs continue successfully -- check if this driver is already installed.
            const int ERROR_ENVVAR_NOT_FOUND = -536870140;
            const int DRIVER_PACKAGE_INSTALLED_SUCCESSFULLY = 0x00000103;

            switch (returnCode)
            {
                case ERROR_NO_SUCH_DEVINST:
                    // No device attached
                    Message.Relay("Device not found (0x{0:X8}) is not a fatal error...ignoring.", returnCode);
                    break;

                case NO_ERROR:
                case ERROR_ENVVAR_NOT_FOUND:
                case DRIVER_PACKAGE_INSTALLED_SUCCESSFULLY:
                    break;

                default:
                    throw new Exception("An error occurred when calling DriverPackageInstall.", new Win32Exception(returnCode));
            }
        }

        private static void CheckReturnCode_DriverPackageGetPath(int returnCode)
        {
            Message.Relay("DriverPackageGetPath return code: {0}", Win32Error.GetMessage(returnCode));

            const int NO_ERROR = 0;
            
            if (NO_ERROR != returnCode)
            {
                throw new Exception("An error occurred when calling DriverPackageGetPath.", new Win32Exception(returnCode));
            }
        }

        private static int DriverPackageInstall(string DriverPackageInfPath, out bool pNeedReboot)
        {
            return Win32Interop.DriverPackageInstall(DriverPackageInfPath, (int)Flags, IntPtr.Zero, out pNeedReboot);
        }

        private static int DriverPackageGetPath(string DriverPackageInfPath, out string driverStorePath)
        {
            const int ERROR_INSUFFICIENT_BUFFER = 122;

            int requiredBufferSize = 0;
            StringBuilder buffer = new StringBuilder();

            // DriverPackageGetPath function: https://msdn.microsoft.com/en-us/library/ff552740.aspx
            int win32Status = Win32Interop.DriverPackageGetPath(DriverPackageInfPath, buffer, out requiredBufferSize);

            if (ERROR_INSUFFICIENT_BUFFER == win32Status)
            {   // Buffer size is not large enough. Try again with larger buffer.
                // A string of requiredBufferSize - 1 spaces sets the length, so the builder has
                // room for the path and its terminator.
                buffer = new StringBuilder(string.Empty.PadLeft(requiredBufferSize - 1));
                win32Status = Win32Interop.DriverPackageGetPath(DriverPackageInfPath, buffer, out requiredBufferSize);
            }

            // On failure this may be empty or partial. The caller decides from the returned
            // status.
            driverStorePath = buffer.ToString();

            return win32Status;
        }

        private static Process RunProcess(string exe, string args)
        {
            try
            {
                Process process = new Process();
                // Redirected output is never read, so a child that writes a lot could block on a
                // full pipe.
                process.StartInfo = new ProcessStartInfo(exe, args)
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };

                process.Start();
                return process;
            }
            catch (Exception ex)
            {
                throw new Exception("Process failed: " + string.Format("'{0}' '{1}'", exe, args), ex);
            }
        }

        private static Process RunProcess(string exe, string args, string setCurrentDirectory)
        {
            if (_string.IsNullOrWhiteSpace(setCurrentDirectory))
            {
                return RunProcess(exe, args);
            }

            if (!Directory.Exists(setCurrentDirectory))
            {
                throw new DirectoryNotFoundException("Directory not found: " + setCurrentDirectory);
            }

            string oldCurrentDirectory = Directory.GetCurrentDirectory();
            // The working directory is process-wide, so this affects every thread until it is
            // restored.
            Directory.SetCurrentDirectory(setCurrentDirectory);

            Process returnValue = RunProcess(exe, args);

            // This is not in a finally block, so if RunProcess throws, the working directory stays
            // changed.
            Directory.SetCurrentDirectory(oldCurrentDirectory);

            return returnValue;
        }

        private static Process RunProcessAndWait(string exe, string args)
        {
            var process = RunProcess(exe, args);
            process.WaitForExit();

            return process;
        }

        private static Process RunProcessAndWait(string exe, string args, string setCurrentDirectory)
        {
            if (_string.IsNullOrWhiteSpace(setCurrentDirectory))
            {
                return RunProcessAndWait(exe, args);
            }

            if (!Directory.Exists(setCurrentDirectory))
            {
                throw new DirectoryNotFoundException("Directory not found: " + setCurrentDirectory);
            }

            string oldCurrentDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(setCurrentDirectory);

            var returnValue = RunProcessAndWait(exe, args);

            Directory.SetCurrentDirectory(oldCurrentDirectory);

            return returnValue;
        }
    }
}
