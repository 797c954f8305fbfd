/*
 * Extracts cab payloads carried inside the running bundle into a target folder, either once
 * (Extract) or into a fixed set of per-OS, per-architecture subfolders (ExtractMup). The bundle
 * exe is unbound into a temporary folder. Each MSI in its AttachedContainer subfolder is matched
 * to an engine string variable that gives a destination, a cab name and a condition. MsiDb.exe,
 * located beside the executing assembly, is then run per mapping, and the resulting cab is
 * unpacked into the destination and deleted. Progress is raised after each mapping and
 * ExtractComplete once at the end with the result code, on whichever thread ran the work.
 */
namespace Intel.Deployment.Bootstrapper.Models
{
    using System;
    using System.IO;
    using System.Diagnostics;
    using System.Reflection;
    using System.Linq;
    using System.Collections.Generic;
    using System.Threading;
    using Microsoft.Deployment.Compression.Cab;
    using Microsoft.Tools.WindowsInstallerXml;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using Intel.Utilities;
    using Intel.Deployment.Bootstrapper.Properties;

    class ExtractModel : BaseModel
    {
        // Events

        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<SuccessEventArgs> ExtractComplete;

        // Fields

        private string _BundleExe;
        /// <summary>
        /// Cached paths, null until the matching property is first read; each property fills its
        /// field once and logs the value.
        /// </summary>
        private string _MsiDbExe;
        private string _BAAssemblyLocation;
        private string _PayloadLocation;

        // Properties

        private string BundleExe
        {
            get
            {
                if (this._BundleExe == null)
                {
                    // Path of the current process's main module, passed to the unbinder as the
                    // bundle to unbind.
                    this._BundleExe = Process.GetCurrentProcess().MainModule.FileName;
                    Log.Current.WriteLine("Retreived bundle exe file location: " + this._BundleExe);
                }

                return this._BundleExe;
            }
        }

        private string MsiDbExe
        {
            get
            {
                if (this._MsiDbExe == null)
                {
                    // The path is not checked here, so a missing MsiDb.exe surfaces when
                    // RunProcess tries to start it and is wrapped as a process failure.
                    this._MsiDbExe = Path.Combine(this.PayloadLocation, "MsiDb.exe");
                    Log.Current.WriteLine("Retreived MsiDb.exe file location: " + this._MsiDbExe);
                }

                return this._MsiDbExe;
            }
        }

        private string BAAssemblyLocation
        {
            get
            {
                if (this._BAAssemblyLocation == null)
                {
                    this._BAAssemblyLocation = Assembly.GetExecutingAssembly().Location;
                    Log.Current.WriteLine("Retreived MBA assembly file location: " + this._BAAssemblyLocation);
                }

                return this._BAAssemblyLocation;
            }
        }

        private string PayloadLocation
        {
            get
            {
                if (this._PayloadLocation == null)
                {
                    // Parent directory of the assembly file, e.g. a location of X\Y\app.dll gives
                    // X\Y.
                    this._PayloadLocation = Directory.GetParent(this.BAAssemblyLocation).FullName;
                    Log.Current.WriteLine("Retreived payload location: " + this._PayloadLocation);
                }

                return this._PayloadLocation;
            }
        }

        // Methods

        public void BeginExtract(string location)
        {
            // Runs on a new foreground thread, so the process stays alive until extraction ends;
            // an exception escaping Extract, such as one thrown by an ExtractComplete handler, is
            // caught here and dropped.
            Thread thread = new Thread(() =>
            {
                try
                {
                    Extract(location);
                }
                catch
                {
                }
            });
            // Returns at once; the caller learns the result only through ExtractComplete.
            thread.Start();
        }

        public void Extract(string location)
        {
            // DoExtract turns every failure into a code, so OnExtractComplete is raised with
            // either 0 or Error.Extract.
            var error = this.DoExtract(new Folder(location));
            this.OnExtractComplete(error);
        }

        private int DoExtract(Folder folder)
        {
            int error;
            try
            {
                // The using block disposes the unbound temp folder both when the loop finishes and
                // when a mapping throws.
                using (var tempFolder = UnbindToTempFolder())
                {
                    var msiFolder = tempFolder.GetSubfolder("AttachedContainer");
                    // Only MSIs with a mapping variable whose condition holds are returned; with
                    // none, the loop does nothing and no Progress is raised.
                    var mappings = this.GetExtractionMappings(msiFolder);
                    var done = 0;
                    foreach (var mapping in mappings)
                    {
                        var destination = folder.GetSubfolder(mapping.Destination);
                        // MsiDb.exe runs with the destination as working directory, and the cab is
                        // then looked for there by name.
                        this.RunMsiDbExe(this.MsiDbExe, mapping.MsiFile, destination.Path, mapping.CabFile);
                        var cabFile = Path.Combine(destination.Path, mapping.CabFile);
                        this.RunExtractionAndDeleteCab(cabFile, destination.Path);
                        // Percent done by integer division, e.g. 3 mappings give 33, 66, then 100;
                        // the last mapping always reports 100.
                        this.OnProgress(++done * 100 / mappings.Count);
                    }
                }

                error = 0;
            }
            catch (Exception e)
            {
                Log.Current.WriteException(e);
                // The first failing mapping stops the loop, so later mappings are not processed.
                // Files already extracted stay where they are, and the result is Error.Extract.
                error = Error.Extract;
            }

            return error;
        }


        public void BeginExtractMup(string location)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    ExtractMup(location);
                }
                catch
                {
                }
            });
            thread.Start();
        }

        public void ExtractMup(string location)
        {
            var error = this.DoExtractMup(new Folder(location));
            this.OnExtractComplete(error);
        }

        private int DoExtractMup(Folder folder)
        {
            int error;
            try
            {
                using (var temp = TempFolder.Create())
                {
                    // Extracts once into a scratch folder so the same output can feed every copy
                    // below.
                    error = this.DoExtract(temp);
                    // A failed extraction is reported as it is, and nothing is copied.
                    if (error != 0)
                    {
                        return error;
                    }

                    // Seven OS names times two architectures give 14 relative paths, so the
                    // scratch contents are copied 14 times.
                    string[] mupFolders = GetMupFolders();
                    var destinationFolders = mupFolders.Select(dir => folder.GetSubfolder(dir)).ToArray();
                    foreach (var destinationFolder in destinationFolders)
                    {
                        temp.CopyContentsTo(destinationFolder);
                    }
                }

                error = 0;
            }
            catch (Exception e)
            {
                Log.Current.WriteException(e);
                error = Error.Extract;
            }

            return error;
        }

        // Event raisers

        private void OnProgress(int progress)
        {
            // Copying the delegate first keeps a handler removed on another thread between the
            // check and the call from leaving a null to invoke.
            var handler = this.Progress;
            if (handler != null)
            {
                var e = new ProgressEventArgs(progress, progress);
                handler(this, e);
            }
        }

        private void OnExtractComplete(int error)
        {
            // Logged even when nobody has subscribed.
            Log.Current.WriteLine("Extraction complete. error: '{0}'", error);
            var handler = this.ExtractComplete;
            if (handler != null)
            {
                var e = new SuccessEventArgs(error);
                handler(this, e);
            }
        }

        // Helpers

        private struct ExtractionMapping
        {
            /// <summary>
            /// MsiFile is the path as returned by GetFiles, Destination a subfolder name under the
            /// extraction target, and CabFile the cab name passed to MsiDb.exe and then expected
            /// inside Destination.
            /// </summary>
            public string MsiFile;
            public string Destination;
            public string CabFile;

            public ExtractionMapping(string msiFile, string destination, string cabFile)
            {
                this.MsiFile = msiFile;
                this.Destination = destination;
                this.CabFile = cabFile;
            }
        }

        private TempFolder UnbindToTempFolder()
        {
            var temp = TempFolder.Create();
            try
            {
                Log.Current.WriteLine("Unbinding to temporary folder: " + temp.Path);
                var unbinder = new Unbinder();
                unbinder.Unbind(BundleExe, OutputType.Bundle, temp.Path);
                unbinder.DeleteTempFiles();
                Log.Current.WriteLine("Completed unbinding.");
            }
            catch
            {
                // The caller never receives a folder that failed to unbind, so it is removed here.
                temp.Dispose();
                throw;
            }
            return temp;
        }

        private List<ExtractionMapping> GetExtractionMappings(Folder msiFolder)
        {
            string[] msiFiles = msiFolder.GetFiles(notFullPath: false);
            var mappings = new List<ExtractionMapping>();
            foreach (var msiFile in msiFiles)
            {
                // Extraction mapping file name is generated using the file name of the Msi
                // in order to make getting the Msi from the name less error prone (Replace revolutions)
                var extractionMapping = string.Format("IIF_ExtractionMapping_{0}", Path.GetFileName(msiFile));
                // An MSI with no variable named after its file name is skipped without error.
                if (Engine.StringVariables.Contains(extractionMapping))
                {
                    var mapping = Engine.StringVariables[extractionMapping];
                    var parts = mapping.Split(';');
                    // The value must split into exactly three parts, destination;cab;condition.
                    // E.g. "Drv;drv.cab;" gives destination Drv, cab drv.cab and an empty
                    // condition. Two or four parts, or an empty cab part, throw, which DoExtract
                    // turns into Error.Extract.
                    if (parts.Length != 3 || string.IsNullOrEmpty(parts[1]))
                    {
                        throw new Exception("Incorrectly formed extraction mapping: " + mapping);
                    }

                    var destination = parts[0].Trim();
                    var cabFile = parts[1].Trim();
                    var condition = parts[2].Trim();

                    if (string.IsNullOrEmpty(condition))
                    {
                        // An empty condition becomes "1", which the engine evaluates as true, so
                        // the mapping is always included.
                        condition = "1";
                    }

                    if (Engine.EvaluateCondition(condition))
                    {
                        mappings.Add(new ExtractionMapping(msiFile, destination, cabFile));
                    }
                }
            }

            return mappings;
        }

        private void RunMsiDbExe(string msiDbExe, string msiFile, string destination, string cabFile)
        {
            RunProcess(msiDbExe, string.Format("-d {0} -x {1}", msiFile.WithQuotes(), cabFile.WithQuotes()), destination);
        }

        private static void RunProcess(string exe, string args, string setCurrentDirectory)
        {
            // Saved before any change so the finally block can put it back.
            var currentDirectory = Directory.GetCurrentDirectory();
            try
            {
                if (!string.IsNullOrWhiteSpace(setCurrentDirectory))
                {
                    Log.Current.WriteLine("Setting current directory: " + setCurrentDirectory);
                    // The working directory applies to the whole process, so the original one is
                    // put back after the child process exits, or fails to start.
                    Directory.SetCurrentDirectory(setCurrentDirectory);
                }

                using (Process p = new Process())
                {
                    // UseShellExecute must be false for output redirection to be allowed.
                    p.StartInfo = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, UseShellExecute = false };

                    Log.Current.WriteLine("Starting process: exe: '{0}' args: '{1}'", exe, args);
                    p.Start();
                    // Waits with no timeout; the exit code is only logged, so a nonzero exit does
                    // not fail this step by itself.
                    p.WaitForExit();
                    Log.Current.WriteLine("Process exited with error code: " + p.ExitCode);
                }
            }
            catch (Exception e)
            {
                // Any failure to set the directory, start or wait is rethrown naming the exe and
                // args, with the original as inner exception.
                throw new Exception(string.Format("Process failed: '{0}' '{1}'", exe, args), e);
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(setCurrentDirectory))
                {
                    Log.Current.WriteLine("Resetting current directory: " + currentDirectory);
                    Directory.SetCurrentDirectory(currentDirectory);
                }
            }
        }

        private void RunExtractionAndDeleteCab(string cabFile, string destination)
        {
            // A cab missing after MsiDb.exe throws FileNotFoundException, which ends DoExtract's
            // loop.
            if (File.Exists(cabFile))
            {
                Log.Current.WriteLine("Unpacking cab: " + cabFile);
                var cab = new CabInfo(cabFile);
                cab.Unpack(destination);
                Log.Current.WriteLine("Deleting file: " + cabFile);
                // Deleted only after Unpack returns, so a failed unpack leaves the cab in place.
                File.Delete(cabFile);
            }
            else
            {
                throw new FileNotFoundException("Drivers cab file not found: " + cabFile);
            }
        }

        private static string[] GetMupFolders()
        {
            var mupFolders = new List<string>();

            var architectures = new[] { "x86", "x64" };
            var operatingSystems = new[] { "Vista", "W2K3", "W2K8", "Windows7", "Windows8", "Windows8.1", "XP" };

            foreach (var os in operatingSystems)
            {
                foreach (var arch in architectures)
                {
                    // Gives names such as production\Vista-x86 and production\XP-x64.
                    mupFolders.Add(Path.Combine("production", string.Format("{0}-{1}", os, arch)));
                }
            }

            // Sorted by the current culture's string order, which fixes the copy order in
            // DoExtractMup.
            mupFolders.Sort();
            return mupFolders.ToArray();
        }
    }
}
