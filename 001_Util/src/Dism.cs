/*
 * Enables Windows optional features by running the DISM tool through cmd.exe, and copies the
 * enabled or disabled state of IIS-prefixed features into a registry key under HKLM.
 * RunDismCommand first checks the feature name and then builds a single DISM command line, using
 * the 64-bit tool path when running as a 32-bit process. SaveDismInRegistry reads the output of
 * DISM's feature table, finds or creates the key through FindDismRegistryKey, and writes one
 * string value per feature. IsDismEnabledInRegistry then reads those stored values back.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Util
{
    public static class Dism
    {
        private static bool Is32BitApp()
        {
            return IntPtr.Size == 4;
        }

        /// <summary>
        /// A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64, and the
        /// SysNative alias reaches the native dism.exe. A 64-bit process has no SysNative folder,
        /// so it falls back to "dism.exe" found on PATH.
        /// </summary>
        private static string GetDismCommand()
        {
            string result = Environment.GetEnvironmentVariable("SystemRoot") + @"\SysNative\dism.exe";
            if (Is32BitApp() && File.Exists(result))
            {
                return result;
            }
            return @"dism.exe";
        }

        /// <summary>
        /// The name is pasted into a cmd.exe "/C" line, so only letters, digits, '-' and '.' are
        /// allowed. For example, "IIS-WebServer" passes, while "IIS-A &amp; x" fails because of its
        /// spaces and '&amp;'.
        /// </summary>
        private static bool IsValidFeatureName(string featureName)
        {
            return !string.IsNullOrEmpty(featureName) && Regex.IsMatch(featureName, @"^[A-Za-z0-9\-\.]+$");
        }

        /// <summary>
        /// "/Online" targets the running system, and "/all" also enables the feature's parent
        /// features.
        /// </summary>
        private static string DismArgumentSingle(string featureName)
        {
            string message = GetDismCommand() + @" /Online /Enable-Feature /FeatureName:" + featureName + @" /all";
            Console.WriteLine("Command: " + message);
            return message;
        }

        /// <summary>
        /// The three DISM calls are joined with " &amp; ", so cmd.exe runs each one in turn even if
        /// the one before it fails.
        /// </summary>
        private static string DismArgument
        {
            get
            {
                StringBuilder strBuilder = new StringBuilder();

                string command = @" /Online /Enable-Feature /FeatureName:IIS-WebServerRole /FeatureName:IIS-WebServer /FeatureName:IIS-CommonHttpFeatures /FeatureName:IIS-HttpErrors /FeatureName:IIS-ApplicationDevelopment /FeatureName:IIS-NetFxExtensibility45 /FeatureName:IIS-HealthAndDiagnostics /FeatureName:IIS-HttpLogging /FeatureName:IIS-Security /FeatureName:IIS-RequestFiltering /FeatureName:IIS-Performance /FeatureName:IIS-HttpCompressionDynamic /FeatureName:IIS-IIS6ManagementCompatibility /FeatureName:IIS-Metabase /FeatureName:IIS-StaticContent /FeatureName:IIS-DefaultDocument /FeatureName:IIS-DirectoryBrowsing /FeatureName:IIS-WebSockets /FeatureName:IIS-ApplicationInit /FeatureName:IIS-ASPNET45 /FeatureName:IIS-ISAPIExtensions  /FeatureName:IIS-ISAPIFilter /FeatureName:IIS-BasicAuthentication /FeatureName:IIS-HttpCompressionStatic /FeatureName:IIS-ManagementConsole /FeatureName:IIS-ManagementService /FeatureName:IIS-HttpRedirect /all & ";
                strBuilder.Append(GetDismCommand()).Append(command);

                command = @" /Online /Enable-Feature /FeatureName:IIS-NetFxExtensibility /all & ";
                strBuilder.Append(GetDismCommand()).Append(command);

                command = @" /Online /Enable-Feature /FeatureName:IIS-ASPNET /all";
                strBuilder.Append(GetDismCommand()).Append(command);

                return strBuilder.ToString();
            }
        }

        /// <summary>
        /// errorMessage is empty on return unless the name was rejected or starting or waiting on
        /// the process threw. DISM's own exit code is not read.
        /// </summary>
        public static void RunDismCommand(string featureName, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (!IsValidFeatureName(featureName))
            {
                errorMessage = "Error: invalid feature name";
                return;
            }

            var startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = @"cmd.exe",
                Verb = "runas",
                Arguments = @"/C " + DismArgumentSingle(featureName),
                UseShellExecute = false,
            };

            try
            {
                var process = new Process { StartInfo = startInfo };
                process.Start();
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                errorMessage = "Error: " + ex.Message;
            }
        }

        public static void SaveDismInRegistry(out string errorMessage)
        {
            errorMessage = String.Empty;

            // Here the command calls plain "dism" rather than going through GetDismCommand, and
            // stdout is redirected so the table can be parsed line by line.
            var startInfo = new ProcessStartInfo
            {
                FileName = @"cmd.exe",
                Arguments = @"/C dism /online /get-features /format:table",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = false,
                Verb = "runas"
            };

            try
            {
                var process = new Process { StartInfo = startInfo };
                process.Start();
                var registryKey = FindDismRegistryKey();
                // Stdout is drained to the end before WaitForExit so that a full pipe buffer
                // cannot block the child process.
                while (!process.StandardOutput.EndOfStream)
                {
                    string dismInfo = process.StandardOutput.ReadLine();
                    // Table rows look like "IIS-WebServer | Enabled", which gives the name
                    // "IIS-WebServer" and the value "Enabled". Header and other rows are skipped.
                    if (dismInfo.StartsWith("IIS-"))
                    {
                        string[] dismInfoArr = dismInfo.Split('|');
                        string name = dismInfoArr[0].Trim();
                        string value = dismInfoArr[1].Trim();
                        registryKey.SetValue(name, value);
                    }
                }
                registryKey.Close();
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                errorMessage = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// The key is returned writable, either opened with write access or newly created, so
        /// SetValue works. Registry paths are case-insensitive, so the two spellings name the same
        /// key.
        /// </summary>
        private static RegistryKey FindDismRegistryKey()
        {
            RegistryKey registry = Registry.LocalMachine;
            RegistryKey key = registry.OpenSubKey(@"SOFTWARE\LorriLia\Dism-Entries", true);
            if (key == null)
            {
                key = registry.CreateSubKey(@"Software\LorriLia\Dism-Entries");
            }

            return key;
        }

        /// <summary>
        /// Returns true only when a value has exactly this case-sensitive name and holds "Enabled".
        /// A missing key or a missing value gives false.
        /// </summary>
        private static bool IsDismEnabledInRegistry(string dismAttribute)
        {
            RegistryKey registry = Registry.LocalMachine;
            RegistryKey key = registry.OpenSubKey(@"SOFTWARE\LorriLia\Dism-Entries", false);
            if (key != null)
            {
                string[] attributes = key.GetValueNames();

                foreach (var attribute in attributes)
                {
                    string attributeValue = key.GetValue(attribute).ToString();
                    if (attribute == dismAttribute && attributeValue == "Enabled")
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
