/*
 * Runs ExtractModel's MUP extraction against a fake engine and checks that a failure is reported
 * once, is logged, and leaves nothing copied. The constructor hands a DeploymentBootstrapperApp an
 * Engine wrapping TestEngine, the way Burn's host would, before the test runs. The test reaches
 * the model, its ExtractComplete event and ExtractMup by reflection and passes a fresh temporary
 * folder as the target, which Dispose removes afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Intel.Deployment.Bootstrapper;
using Intel.Deployment.Bootstrapper.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Intel.Tests
{
    /// <summary>
    /// Extraction through ExtractModel, in a bootstrapper application that has Burn's engine
    /// replaced by TestEngine. The test process is no bundle, so unbinding it fails.
    /// </summary>
    public class ExtractTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no hyphens) gives a unique path, and xUnit builds
        /// a new instance per test, so each test gets its own folder; it is not created here.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly TestEngine testEngine = new TestEngine();

        public ExtractTests()
        {
            // Burn's managed host creates the application and then hands it the engine.
            var app = new DeploymentBootstrapperApp();
            // Engine's constructor taking an IBootstrapperEngine is non-public, hence the
            // NonPublic | Instance flags; the log assertion relies on messages reaching testEngine
            // through this wrapper.
            var engine = Activator.CreateInstance(typeof(Engine), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { testEngine }, null);
            // The Engine property is set by reflection to mirror the host's hand-over; the app is
            // not kept in a field.
            typeof(BootstrapperApplication).GetProperty("Engine").SetValue(app, engine);
        }

        public void Dispose()
        {
            // Guarded because a run may never create the folder, and Directory.Delete throws on a
            // missing path; true makes the delete recursive.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ExtractMup_AFailedExtractionIsReportedAndNothingIsCopied()
        {
            // ExtractModel is looked up by full name and created with nonPublic true, so a
            // non-public constructor is accepted.
            Type modelType = typeof(DeploymentBootstrapperApp).Assembly.GetType("Intel.Deployment.Bootstrapper.Models.ExtractModel");
            object model = Activator.CreateInstance(modelType, true);
            var results = new List<int>();
            // Each ExtractComplete raise appends its ErrorCode, so results records both how often
            // the event fired and with which code.
            modelType.GetEvent("ExtractComplete").AddEventHandler(model, new EventHandler<SuccessEventArgs>((sender, e) => results.Add(e.ErrorCode)));

            modelType.GetMethod("ExtractMup").Invoke(model, new object[] { folder });

            // Sequence equality: exactly one event carrying 20007; no event or a second one fails.
            Assert.Equal(new[] { 20007 }, results);
            Assert.False(Directory.Exists(Path.Combine(folder, "production")));
            Assert.Contains(testEngine.LogLines, line => line.Contains("Extraction complete. error: '20007'"));
        }

        /// <summary>
        /// A test double of Burn's engine: it keeps the log lines, and extraction calls nothing else
        /// before unbinding fails.
        /// </summary>
        private class TestEngine : IBootstrapperEngine
        {
            public readonly List<string> LogLines = new List<string>();

            /// <summary>
            /// Every member other than Log throws NotSupportedException, so an extraction path
            /// touching one raises instead of getting a made-up value.
            /// </summary>
            public void GetPackageCount(out int pcPackages) { throw new NotSupportedException(); }
            public int GetVariableNumeric(string wzVariable, out long pllValue) { throw new NotSupportedException(); }
            public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue) { throw new NotSupportedException(); }
            public int GetVariableVersion(string wzVariable, out long pqwValue) { throw new NotSupportedException(); }
            public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotSupportedException(); }
            public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotSupportedException(); }
            public void EvaluateCondition(string wzCondition, out bool pf) { throw new NotSupportedException(); }
            /// <summary>
            /// The level is dropped; only the message text is kept for matching.
            /// </summary>
            public void Log(LogLevel level, string wzMessage) { this.LogLines.Add(wzMessage); }
            public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotSupportedException(); }
            public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) { throw new NotSupportedException(); }
            public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotSupportedException(); }
            public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotSupportedException(); }
            public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotSupportedException(); }
            public void SetVariableNumeric(string wzVariable, long llValue) { throw new NotSupportedException(); }
            public void SetVariableString(string wzVariable, IntPtr wzValue) { throw new NotSupportedException(); }
            public void SetVariableVersion(string wzVariable, long qwValue) { throw new NotSupportedException(); }
            public void CloseSplashScreen() { throw new NotSupportedException(); }
            public void Detect(IntPtr hwndParent) { throw new NotSupportedException(); }
            public void Plan(LaunchAction action) { throw new NotSupportedException(); }
            public int Elevate(IntPtr hwndParent) { throw new NotSupportedException(); }
            public void Apply(IntPtr hwndParent) { throw new NotSupportedException(); }
            public void Quit(int dwExitCode) { throw new NotSupportedException(); }
            public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotSupportedException(); }
        }
    }
}
