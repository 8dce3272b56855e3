/*
 * Prepares and starts the game after the pack installer has run. It reads the loader's version
 * JSON and the base version named in its inheritsFrom, builds the classpath from both versions'
 * allowed libraries plus the base jar, and fills ${name} placeholders in their JVM and game
 * arguments from a table of profile values. The command is started as javaw with its output fed to
 * GameConsoleForm. Progress, the process and any error are reported through App's static fields
 * for the window to poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AlbeRia
{
    /// <summary>
    /// Brings the pack up to date, then starts the game from the installed version files: the
    /// loader's version file and the base version it inherits from.
    /// </summary>
    static class LaunchRunner
    {
        const string VersionId = "neoforge-21.1.244";

        /// <summary>
        /// join enables the quick-play multiplayer feature, which lets argument entries that
        /// connect to the host of App.BaseUrl through.
        /// </summary>
        public static void Run(bool join)
        {
            try
            {
                App.Downloading = true;
                Installer.Run(App.BaseUrl);
                // An install that leaves LastError non-empty ends the run before any version file
                // is read.
                if (!string.IsNullOrEmpty(App.LastError)) return;
                // Downloading and Stage are set again here, whatever the install left in them, so
                // the window keeps showing work while the command is built.
                App.Downloading = true; App.Stage = "Запуск игры";
                string game = Path.Combine(App.InstallDir, ".minecraft");
                var child = ReadVersion(game, VersionId);
                string baseId = (string)child["inheritsFrom"];
                var parent = ReadVersion(game, baseId);
                // The base version comes first, so its libraries and arguments precede the
                // loader's.
                var versions = new[] { parent, child };

                string libraries = Path.Combine(game, "libraries");
                var classpath = new List<string>();
                foreach (var version in versions)
                    if (version.ContainsKey("libraries"))
                        foreach (Dictionary<string, object> library in (List<object>)version["libraries"])
                            if (Allowed(library, join)) classpath.Add(Path.Combine(libraries, LibraryPath(library).Replace('/', Path.DirectorySeparatorChar)));
                // The base version's jar is added after every library.
                classpath.Add(Path.Combine(game, "versions", baseId, baseId + ".jar"));

                // Keys are placeholder names without ${ }; AddArguments leaves placeholders
                // missing from this table as written.
                var values = new Dictionary<string, string>
                {
                    { "auth_player_name", App.Nick },
                    { "auth_uuid", OfflineUuid(App.Nick) },
                    { "auth_access_token", "0" },
                    { "user_type", "legacy" },
                    { "version_name", VersionId },
                    { "version_type", (string)(child.ContainsKey("type") ? child["type"] : parent["type"]) },
                    { "game_directory", game },
                    { "assets_root", Path.Combine(game, "assets") },
                    { "assets_index_name", (string)((Dictionary<string, object>)parent["assetIndex"])["id"] },
                    { "library_directory", libraries },
                    { "classpath", string.Join(Path.PathSeparator.ToString(), classpath) },
                    { "classpath_separator", Path.PathSeparator.ToString() },
                    { "natives_directory", Path.Combine(game, "versions", VersionId, "natives") },
                    { "launcher_name", "AlbeRia" },
                    { "launcher_version", App.LauncherVersion },
                    { "quickPlayMultiplayer", new Uri(App.BaseUrl).Host },
                };
                // The order is the heap limit, then all JVM arguments, the main class, then all
                // game arguments, each group with the base version first.
                var args = new List<string> { "-Xmx" + App.RamMB + "M" };
                foreach (var version in versions) AddArguments(args, version, "jvm", join, values);
                // Like version_type, mainClass prefers the loader's value and falls back to the
                // base version's.
                args.Add((string)(child.ContainsKey("mainClass") ? child["mainClass"] : parent["mainClass"]));
                foreach (var version in versions) AddArguments(args, version, "game", join, values);

                var command = new StringBuilder();
                foreach (string arg in args)
                    command.Append(command.Length > 0 ? " " : "").Append(arg.Length == 0 || arg.IndexOf(' ') >= 0 ? LauncherForm.Quote(arg) : arg);
                App.Log("Launching javaw " + command);
                var p = new Process
                {
                    StartInfo = new ProcessStartInfo("javaw", command.ToString())
                    {
                        UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = game,
                        RedirectStandardOutput = true, RedirectStandardError = true,
                    }
                };
                // Both streams feed the same list, so stdout and stderr lines interleave in
                // arrival order.
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { GameConsoleForm.AddLine(e.Data); };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { GameConsoleForm.AddLine(e.Data); };
                // Reset runs before Start so no line of the new run can be cleared away; it also
                // makes an open console clear itself.
                GameConsoleForm.Reset();
                p.Start();
                // Asynchronous reading can begin only after Start, as Process requires.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Run returns once the game has started and does not wait for it to exit.
                App.GameProc = p;
                App.Downloading = false; App.Stage = "Игра запущена";
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing version file or a JSON value of an unexpected
                // type, ends here with Downloading cleared and the message in LastError.
                App.LastError = ex.Message; App.Downloading = false; App.Stage = "Ошибка";
                App.Log("LaunchRunner exception: " + ex);
            }
        }

        static Dictionary<string, object> ReadVersion(string game, string id)
        {
            string path = Path.Combine(game, "versions", id, id + ".json");
            // The message names the missing path, which the launch tests check for.
            if (!File.Exists(path)) throw new Exception("Не найден файл версии: " + path);
            return Json.Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// A library or argument without rules is allowed; with rules, the last rule whose os and
        /// features match decides.
        /// </summary>
        static bool Allowed(Dictionary<string, object> entry, bool join)
        {
            if (!entry.ContainsKey("rules")) return true;
            // Example: rules [allow, disallow when the os name is windows] give false on Windows
            // and true elsewhere; rules that never match give false.
            bool allowed = false;
            foreach (Dictionary<string, object> rule in (List<object>)entry["rules"])
            {
                bool matches = true;
                if (rule.ContainsKey("os"))
                {
                    var os = (Dictionary<string, object>)rule["os"];
                    // An os block without a name matches every system.
                    if (os.ContainsKey("name") && (string)os["name"] != OsName()) matches = false;
                }
                if (rule.ContainsKey("features"))
                    foreach (var feature in (Dictionary<string, object>)rule["features"])
                        if ((bool)feature.Value != (feature.Key == "is_quick_play_multiplayer" && join)) matches = false;
                if (matches) allowed = (string)rule["action"] == "allow";
            }
            return allowed;
        }

        static string OsName()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return "windows";
            // Off Windows, the presence of a macOS system file selects osx, otherwise linux.
            return File.Exists("/System/Library/CoreServices/SystemVersion.plist") ? "osx" : "linux";
        }

        /// <summary>
        /// downloads.artifact.path, else the path of the maven name group:artifact:version[:classifier].
        /// </summary>
        static string LibraryPath(Dictionary<string, object> library)
        {
            object downloads, artifact, path;
            if (library.TryGetValue("downloads", out downloads) && ((Dictionary<string, object>)downloads).TryGetValue("artifact", out artifact)
                && ((Dictionary<string, object>)artifact).TryGetValue("path", out path))
                return (string)path;
            // Example: "a.b:c:1.0" gives a/b/c/1.0/c-1.0.jar, and a fourth part "natives" gives
            // c-1.0-natives.jar in the same folder.
            string[] name = ((string)library["name"]).Split(':');
            string file = name[1] + "-" + name[2] + (name.Length > 3 ? "-" + name[3] : "") + ".jar";
            return name[0].Replace('.', '/') + "/" + name[1] + "/" + name[2] + "/" + file;
        }

        static void AddArguments(List<string> args, Dictionary<string, object> version, string kind, bool join, Dictionary<string, string> values)
        {
            object arguments, list;
            // A version with no arguments, or none of the requested kind, adds nothing.
            if (!version.TryGetValue("arguments", out arguments) || !((Dictionary<string, object>)arguments).TryGetValue(kind, out list)) return;
            foreach (object entry in (List<object>)list)
            {
                var rule = entry as Dictionary<string, object>;
                if (rule != null && !Allowed(rule, join)) continue;
                // An entry is a plain string or an object with rules and a value that is a string
                // or a list of strings.
                object value = rule != null ? rule["value"] : entry;
                foreach (object item in value as List<object> ?? new List<object> { value })
                    args.Add(Regex.Replace((string)item, @"\$\{(\w+)\}", m => values.ContainsKey(m.Groups[1].Value) ? values[m.Groups[1].Value] : m.Value));
            }
        }

        /// <summary>
        /// The offline-mode UUID: a version-3 UUID of the MD5 of "OfflinePlayer:" + nick, as hex
        /// without dashes.
        /// </summary>
        static string OfflineUuid(string nick)
        {
            byte[] hash;
            using (var md5 = MD5.Create()) hash = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + nick));
            // The high nibble of byte 6 becomes 3, the UUID version, and the top two bits of byte
            // 8 become 10, the RFC 4122 variant.
            hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
            hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
            var sb = new StringBuilder();
            // Two lowercase hex digits per byte give 32 characters with no dashes.
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
