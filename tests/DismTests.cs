using Microsoft.Win32;
using System;
using System.IO;
using Util;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs Util.Dism against the stand-ins in stubs/, each test with a fresh feature file and registry.
    /// PATH, DISM_FEATURES and MONO_REGISTRY_PATH are process-wide, so these tests stay in one class.
    /// </summary>
    public class DismTests
    {
        /// <summary>
        /// Four folders up from the build output directory; changing the output layout breaks this
        /// path.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        /// <summary>
        /// Captured once, before any test runs, so each test prepends the stub folder to the same
        /// PATH instead of a growing one.
        /// </summary>
        private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH");
        private readonly string features;

        public DismTests()
        {
            // xUnit builds a new instance per test, so each test gets its own folder and never
            // sees another's edits.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            features = Path.Combine(folder, "features.txt");
            // Tests write to this copy, so the shared file stays unchanged.
            File.Copy(Path.Combine(Stubs, "features.txt"), features);
            // Stubs goes first so its dism is found before any other on PATH.
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + OriginalPath);
            Environment.SetEnvironmentVariable("DISM_FEATURES", features);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
        }

        private static RegistryKey OpenEntries()
        {
            // Null when the key is absent, so a later GetValue call throws rather than failing an
            // assertion.
            return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LorriLia\Dism-Entries");
        }

        [Fact]
        public void RunDismCommandRejectsNameOutsideLettersDigitsHyphensAndDots()
        {
            Dism.RunDismCommand("a&b", out string errorMessage);
            Assert.Equal("Error: invalid feature name", errorMessage);
        }

        [Fact]
        public void SaveDismInRegistryStoresEachIisFeatureWithItsState()
        {
            Dism.SaveDismInRegistry(out string errorMessage);

            Assert.Equal(string.Empty, errorMessage);
            RegistryKey key = OpenEntries();
            Assert.Equal("Disabled", key.GetValue("IIS-WebServerRole"));
            Assert.Equal("Disabled", key.GetValue("IIS-WebServer"));
            Assert.Equal("Enabled", key.GetValue("IIS-DefaultDocument"));
            Assert.Equal("Disabled", key.GetValue("IIS-ASPNET45"));
            // Only IIS features are saved.
            Assert.Null(key.GetValue("TelnetClient"));
        }

        [Fact]
        public void RunDismCommandEnablesFeatureThatSaveDismInRegistryThenStoresAsEnabled()
        {
            Dism.RunDismCommand("IIS-WebServer", out string errorMessage);
            Assert.Equal(string.Empty, errorMessage);

            Dism.SaveDismInRegistry(out errorMessage);
            Assert.Equal("Enabled", OpenEntries().GetValue("IIS-WebServer"));
        }

        [Fact]
        public void SaveDismInRegistryReportsIisRowWithoutSeparator()
        {
            File.AppendAllText(features, "IIS-Broken\n");
            Dism.SaveDismInRegistry(out string errorMessage);
            Assert.StartsWith("Error: ", errorMessage);
        }
    }
}
