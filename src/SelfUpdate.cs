using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AlbeRia
{
    /// <summary>
    /// The launcher updates itself from the host: App.BaseUrl + "/launcher.json" names the current
    /// version and its SHA-1, App.BaseUrl + "/launcher/AlbeRia-Agent.exe" serves it.
    /// </summary>
    static class SelfUpdate
    {
        /// <summary>
        /// Checks in the background once the window is shown; asks only when a newer version exists
        /// and only logs when the host can't be reached.
        /// </summary>
        public static void CheckOnStartup(Form owner)
        {
            owner.Shown += delegate
            {
                Background(delegate
                {
                    try
                    {
                        var found = FindNewer();
                        if (found == null) return;
                        owner.BeginInvoke((MethodInvoker)delegate
                        {
                            if (App.Downloading || MessageBox.Show(owner, "Доступна новая версия лаунчера: " + found["version"] + ". Обновить сейчас?",
                                    owner.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                            App.Downloading = true;
                            Background(delegate { Run(found); });
                        });
                    }
                    catch (Exception ex) { App.Log("Launcher update check failed: " + ex.Message); }
                });
            };
        }

        /// <summary>
        /// The button's check: shows its first step at once, then works off the UI thread and
        /// reports through App's fields, which the window's timer shows.
        /// </summary>
        public static void CheckAsync(Form owner, Label status, Control button)
        {
            App.Downloading = true;
            App.Stage = "Проверка обновлений лаунчера";
            status.Text = App.Stage.ToUpperInvariant(); button.Enabled = false;
            Background(delegate { Run(null); });
        }

        /// <summary>
        /// Checks the host unless a newer version was already found, then installs that version.
        /// </summary>
        internal static void Run(Dictionary<string, object> found)
        {
            try
            {
                App.LastError = "";
                if (found == null) found = FindNewer();
                if (found == null) App.Stage = "Лаунчер актуален";
                else Apply(found);
            }
            catch (Exception ex)
            {
                App.LastError = ex.Message; App.Stage = "Ошибка";
                App.Log("SelfUpdate exception: " + ex);
            }
            App.Downloading = false;
        }

        /// <summary>
        /// The host's launcher.json when it names a newer version than this one, else null.
        /// </summary>
        internal static Dictionary<string, object> FindNewer()
        {
            var info = Json.Parse(new WebClient { Encoding = Encoding.UTF8 }.DownloadString(App.BaseUrl + "/launcher.json"));
            return new Version((string)info["version"]) > new Version(App.LauncherVersion) ? info : null;
        }

        /// <summary>
        /// Downloads the new exe beside the running one and checks its SHA-1; the running exe is
        /// renamed aside to .old, the new one takes its place and is started, and this process ends.
        /// </summary>
        static void Apply(Dictionary<string, object> found)
        {
            App.Stage = "Скачивание лаунчера " + found["version"];
            string exe = Assembly.GetExecutingAssembly().Location;
            string fresh = exe + ".new", old = exe + ".old";
            new WebClient().DownloadFile(App.BaseUrl + "/launcher/AlbeRia-Agent.exe", fresh);
            if (!string.Equals(Installer.Sha1Hex(fresh), (string)found["sha1"], StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(fresh);
                throw new Exception("SHA1 mismatch");
            }
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            File.Move(fresh, exe);
            App.Log("Launcher updated to " + found["version"] + ", restarting");
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
            Environment.Exit(0);
        }

        static void Background(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }
    }
}
