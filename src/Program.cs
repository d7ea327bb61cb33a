/*
 * Decides at startup whether to run as an update checker or as an installer. Given a mode word and
 * a version, it queries the matching check endpoint, then either prints "OK" and exits or opens an
 * UpdateForm. Otherwise it picks an install mode from its own file name and opens a MainForm.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace R0Installer
{
    static class Program
    {
        private const string UPDATE_CHECK_API = "https://api.updates.example/v2/update/check?v={0}";
        private const string UPDATE_CHECK_AC_API = "https://api.updates.example/v2/update/check_ac?v={0}";
        private const string USER_AGENT = "r0_installer";

        // The environment variables of the same names, where set, point the checks elsewhere.
        internal static readonly string UpdateCheckApi = Setting("R0_UPDATE_CHECK_API", UPDATE_CHECK_API);
        internal static readonly string UpdateCheckAcApi = Setting("R0_UPDATE_CHECK_AC_API", UPDATE_CHECK_AC_API);

        /// <summary>
        /// An unset variable and an empty one both fall back to the default.
        /// </summary>
        internal static string Setting(string name, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            // Fewer than two arguments, or any other first word, falls through to the installer
            // below; the mode word is matched regardless of case.
            if (args.Length >= 2)
            {
                string updateMode = args[0].ToLower();
                string currentVersion = args[1];
                
                if (updateMode == "update")
                {
                    bool hasUpdate = CheckForUpdateSync(currentVersion, UpdateCheckApi);
                    if (!hasUpdate)
                    {
                        // No window is created; the caller sees only "OK" on standard output.
                        Console.WriteLine("OK");
                        return;
                    }
                    Application.Run(new UpdateForm(currentVersion, true, UpdateMode.MainProgram));
                    return;
                }
                else if (updateMode == "update_ac")
                {
                    bool hasUpdate = CheckForUpdateSync(currentVersion, UpdateCheckAcApi);
                    if (!hasUpdate)
                    {
                        Console.WriteLine("OK");
                        return;
                    }
                    Application.Run(new UpdateForm(currentVersion, true, UpdateMode.AntiCheat));
                    return;
                }
            }
            
            InstallMode mode = DetectInstallMode();
            Application.Run(new MainForm(mode));
        }

        /// <summary>
        /// The prefix test ignores case, so "r0acinstaller_setup" gives AcOnly; any other name, or
        /// an exception while reading the path, gives Full.
        /// </summary>
        private static InstallMode DetectInstallMode()
        {
            try
            {
                string exePath = Assembly.GetExecutingAssembly().Location;
                string fileName = Path.GetFileNameWithoutExtension(exePath);
                
                if (fileName.StartsWith("R0ClientInstaller", StringComparison.OrdinalIgnoreCase))
                {
                    return InstallMode.ClientOnly;
                }
                else if (fileName.StartsWith("R0AcInstaller", StringComparison.OrdinalIgnoreCase))
                {
                    return InstallMode.AcOnly;
                }
                else
                {
                    return InstallMode.Full;
                }
            }
            catch
            {
                return InstallMode.Full;
            }
        }

        static bool CheckForUpdateSync(string currentVersion, string apiTemplate)
        {
            try
            {
                // The version is escaped before filling {0}, so "1.2 beta" becomes "1.2%20beta".
                string url = string.Format(apiTemplate, Uri.EscapeDataString(currentVersion));
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("User-Agent", USER_AGENT);
                    
                    string jsonResponse = client.DownloadString(url);
                    
                    // The reply is not parsed; only these two exact spellings mean an update, and
                    // any other spacing reads as none.
                    return jsonResponse.Contains("\"has_update\":true") || 
                           jsonResponse.Contains("\"has_update\": true");
                }
            }
            catch (Exception)
            {
                // Any failure, such as an unreachable server or a malformed template, counts as an
                // update being available, so the update form opens.
                return true;
            }
        }
    }
}
