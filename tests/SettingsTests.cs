/*
 * Checks Settings.FromCommandLine: run-mode switches and their conflicts, target paths, the
 * language switch, flags folded into the MSI property string, and unrecognised arguments. Every
 * test parses through Parse with the same ParserInfo options, and Dispose restores the UI culture
 * that the language test changes.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using Intel.Deployment.Bootstrapper;
using Lamey.Tools.CommandLine;
using Xunit;

namespace Intel.Tests
{
    /// <summary>
    /// The command-line rules that Settings declares, parsed as Settings.Current parses them.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Captured per instance, since xUnit constructs the class for each test, so a culture set
        /// by one test does not leak into later ones.
        /// </summary>
        private readonly CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;

        public void Dispose()
        {
            Thread.CurrentThread.CurrentUICulture = uiCulture;
        }

        private static Settings Parse(params string[] args)
        {
            ParserInfo info = ParserInfo.Default;
            // Lets values such as /tmp/drivers be read as the preceding switch's argument rather
            // than as switches.
            info.AllowSwitchCharsInArguments = true;
            // Unrecognised arguments go to GlobalUnconsumedArguments instead of failing.
            info.UnconsumedArgumentMode = UnconsumedArgumentMode.AssignedToGlobalUnconsumedArguments;

            return Settings.FromCommandLine(info, args);
        }

        [Fact]
        public void Extract_SetsTheModeAndThePath()
        {
            Settings extract = Parse("-extract", "/tmp/drivers");
            Assert.Equal(RunMode.Extract, extract.RunMode);
            Assert.Equal("/tmp/drivers", extract.TargetPath);

            // A slash prefix and mixed case work as well as the dash.
            Settings extractMup = Parse("/ExtractMup", "out");
            Assert.Equal(RunMode.ExtractMup, extractMup.RunMode);
            Assert.Equal("out", extractMup.TargetPath);
        }

        [Fact]
        public void RunMode_TwoSwitchesNamingDifferentModesAreAnInvalidCommandLine()
        {
            Assert.Equal(RunMode.Install, Parse().RunMode);
            // -u and -x both select Uninstall, so one mode named twice is no conflict.
            Assert.Equal(RunMode.Uninstall, Parse("-u", "-x").RunMode);

            // Extract plus -u names two modes and throws Win32Exception with native code 1639.
            var exception = Assert.Throws<Win32Exception>(() => Parse("-extract", "out", "-u"));
            Assert.Equal(1639, exception.NativeErrorCode);
            Assert.Throws<Win32Exception>(() => Parse("-i", "-m"));
        }

        [Fact]
        public void Lang_TakesAHexLcidOrACultureName()
        {
            // Read as hexadecimal: 0x407 is LCID 1031, whose culture is de-DE.
            Parse("-lang", "407");
            Assert.Equal("de-DE", Thread.CurrentThread.CurrentUICulture.Name);

            Parse("/LCID", "fr-FR");
            Assert.Equal("fr-FR", Thread.CurrentThread.CurrentUICulture.Name);

            var exception = Assert.Throws<ArgumentException>(() => Parse("-lang", "no-such-culture"));
            Assert.Equal("Invalid language identifier: no-such-culture", exception.Message);
        }

        [Fact]
        public void DowngradeOverallAndPath_GoIntoTheMsiPropertyString()
        {
            Settings none = Parse();
            Assert.False(none.ForceDowngrade);
            Assert.Equal(string.Empty, none.ToMsiPropertyString());

            Settings all = Parse("-downgrade", "/OVERALL", "-p", "/opt/drivers");
            Assert.True(all.ForceDowngrade);
            Assert.True(all.Overall);
            // Set options are joined with ';', the path written as path:<value>.
            Assert.Equal("overall;path:/opt/drivers", all.ToMsiPropertyString());
        }

        [Fact]
        public void UnknownSwitch_IsKeptInGlobalUnconsumedArguments()
        {
            Settings settings = Parse("-burn.runonce", "-downgrade", "loose");

            // Unrecognised tokens keep their order, and the known switch between them is still
            // applied.
            Assert.Equal(new[] { "-burn.runonce", "loose" }, settings.GlobalUnconsumedArguments);
            Assert.True(settings.ForceDowngrade);
        }
    }
}
