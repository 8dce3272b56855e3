/*
 * Brings the install directory in line with a remote manifest. Run downloads manifest.json and,
 * unless forced, stops early when its SHA-1 equals the hash recorded by the last successful run.
 * Otherwise it hashes every listed file locally and downloads the missing or mismatched ones
 * through a temp file, with retries and a hash check. It then deletes files the previous state
 * listed but the new manifest omits, and records the new manifest hash and file list. Progress and
 * results are published through App fields. Downloading is cleared on the up-to-date shortcut, on
 * success and in the catch handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace AlbeRia
{
    static class Installer
    {
        /// <summary>
        /// With forceCheck false, an unchanged manifest ends the run without checking any files.
        /// </summary>
        public static void Run(string baseUrl) { Run(baseUrl, false); }

        public static void Run(string baseUrl, bool forceCheck)
        {
            try
            {
                App.Log("Installer.Run start, baseUrl=" + baseUrl);
                // Counters are reset before any network access, so status readers never see
                // numbers from the previous run.
                App.Stage = "Загрузка манифеста"; App.Done = 0; App.Total = 0; App.DownloadedBytes = 0; App.TotalBytes = 0; App.LastError = "";
                string manifestText = new WebClient { Encoding = Encoding.UTF8 }
                    .DownloadString(baseUrl + "/manifest.json");
                var manifest = Json.Parse(manifestText);
                var files = (List<object>)manifest["files"];
                // The hash of the manifest text serves as the change marker stored in the managed
                // state.
                string manifestSha1 = Sha1Text(manifestText);

                var state = LoadManagedState();
                // The shortcut trusts the recorded state and hashes no local files. state is null
                // when the state file is absent or unreadable, and that forces the full check.
                if (!forceCheck && state != null && string.Equals(state.ManifestSha1, manifestSha1, StringComparison.OrdinalIgnoreCase))
                {
                    App.Total = files.Count; App.Done = files.Count;
                    App.Downloading = false; App.Stage = "Сборка актуальна";
                    return;
                }

                var managedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                App.Total = files.Count;
                var pending = new List<Dictionary<string,object>>();
                foreach (object o in files)
                {
                    var f = (Dictionary<string,object>)o;
                    // The normalized path is written back into the entry, so the download loop and
                    // managedFiles use the same form. A path that escapes InstallDir throws here
                    // and aborts the run before any download.
                    string rel = NormalizeRelative((string)f["path"]); f["path"] = rel;
                    long size = Convert.ToInt64(f["size"]);
                    string sha1 = (string)f["sha1"];
                    App.TotalBytes += size;
                    string local = Path.Combine(App.InstallDir, rel.Replace('/', Path.DirectorySeparatorChar));
                    managedFiles.Add(rel);
                    // Sha1Hex returns lowercase hex and the comparison is ordinal, so a present
                    // file matches only when the manifest sha1 is lowercase hex.
                    if (!File.Exists(local) || Sha1Hex(local) != sha1)
                    {
                        pending.Add(f);
                    }
                }
                if (pending.Count > 0)
                {
                    App.Stage = "Скачивание (" + pending.Count + " файлов)";
                    // A failed file does not stop the loop. Done counts attempted files, while
                    // DownloadedBytes counts only successful ones, using the manifest size.
                    int errors = 0;
                    foreach (var f in pending)
                    {
                        string rel = (string)f["path"];
                        string sha1 = (string)f["sha1"];
                        string local = Path.Combine(App.InstallDir, rel.Replace('/', Path.DirectorySeparatorChar));
                        try
                        {
                            Download(baseUrl + "/files/" + rel, local, sha1);
                            App.DownloadedBytes += Convert.ToInt64(f["size"]);
                        }
                        catch(Exception ex) { errors++; App.LastError = rel + ": " + ex.Message; App.Log("Download failed: " + App.LastError); }
                        App.Done++;
                    }
                    // Throwing here skips pruning and state saving, so the next run rechecks
                    // everything.
                    if (errors > 0) throw new Exception("Не удалось скачать файлов: " + errors + ". Последняя ошибка: " + App.LastError);
                }
                App.Stage = "Очистка старых файлов";
                PruneManagedFiles(state, managedFiles);
                // The state is saved last, so any earlier failure leaves the previous state in
                // place.
                SaveManagedState(manifestSha1, managedFiles);
                App.Downloading = false; App.Stage = "Готово";
            }
            catch(Exception ex)
            {
                App.LastError = ex.Message; App.Downloading = false; App.Stage = "Ошибка";
                App.Log("Installer exception: " + ex);
            }
        }

        /// <summary>
        /// Makes three attempts. After a failed attempt n it deletes the temp file and sleeps n
        /// seconds, so a third failure has waited 1, 2 and 3 seconds before rethrowing. The target
        /// is replaced only after the temp file passes the hash check; an empty expectedSha skips
        /// the check.
        /// </summary>
        static void Download(string url, string path, string expectedSha)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string tmp = path + ".tmp";
            Exception last = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try { new WebClient().DownloadFile(url, tmp); last = null; break; }
                catch(Exception ex) { last = ex; if (File.Exists(tmp)) File.Delete(tmp); System.Threading.Thread.Sleep(attempt*1000); }
            }
            if (last != null) throw last;
            if (!string.IsNullOrEmpty(expectedSha) && Sha1Hex(tmp) != expectedSha) throw new Exception("SHA1 mismatch");
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Produces two lowercase hex digits per byte, 40 characters in all.
        /// </summary>
        internal static string Sha1Hex(string path)
        {
            using(var fs = File.OpenRead(path))
            {
                var sha = new SHA1CryptoServiceProvider();
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder();
                foreach(byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Uses the same hex format as Sha1Hex, computed over the UTF-8 encoding of text.
        /// </summary>
        static string Sha1Text(string text)
        {
            byte[] buf = Encoding.UTF8.GetBytes(text);
            var sha = new SHA1CryptoServiceProvider();
            byte[] h = sha.ComputeHash(buf);
            var sb = new StringBuilder();
            foreach(byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Converts backslashes to slashes and strips leading slashes, so "\\mods\\a.jar" becomes
        /// "mods/a.jar". It resolves the result against InstallDir and rejects anything outside it;
        /// "../x" throws. baseFull ends with a separator, so a sibling such as "Game2" does not
        /// match the prefix "Game".
        /// </summary>
        static string NormalizeRelative(string rel)
        {
            if (string.IsNullOrWhiteSpace(rel)) throw new Exception("Пустой путь в манифесте");
            rel = rel.Replace('\\', '/').TrimStart('/');
            string baseFull = Path.GetFullPath(App.InstallDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(App.InstallDir, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) throw new Exception("Недопустимый путь в манифесте: " + rel);
            return rel;
        }

        sealed class ManagedState
        {
            public string ManifestSha1 = "";
            public HashSet<string> Files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        static string StatePath()
        {
            // The state file lives under InstallDir, so changing InstallDir points to a different
            // state or to none.
            return Path.Combine(App.InstallDir, ".minecraft", ".melsalin-managed-files.json");
        }

        static ManagedState LoadManagedState()
        {
            string path = StatePath();
            if (!File.Exists(path)) return null;
            try
            {
                var d = Json.Parse(File.ReadAllText(path, Encoding.UTF8));
                var s = new ManagedState();
                // Entries that are not strings are skipped. An unexpected shape or an escaping
                // path makes the whole state ignored as null, which disables both the shortcut and
                // pruning.
                if (d.ContainsKey("manifestSha1")) s.ManifestSha1 = (d["manifestSha1"] as string) ?? "";
                if (d.ContainsKey("files"))
                    foreach (object o in (List<object>)d["files"])
                        if (o is string) s.Files.Add(NormalizeRelative((string)o));
                return s;
            }
            catch (Exception ex)
            {
                App.Log("Managed state ignored: " + ex.Message);
                return null;
            }
        }

        static void SaveManagedState(string manifestSha1, HashSet<string> files)
        {
            string path = StatePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Sorting keeps the file output stable between runs with the same set.
            var sorted = new List<string>(files);
            sorted.Sort(StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder();
            sb.Append("{\"manifestSha1\":").Append(Json.Str(manifestSha1)).Append(",\"files\":[");
            for (int i = 0; i < sorted.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Json.Str(sorted[i]));
            }
            sb.Append("]}");
            string tmp = path + ".tmp";
            // Writing to a temp file and then moving it keeps a complete file in place, never a
            // half-written one.
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Deletes only files a previous run recorded that the current manifest no longer lists.
        /// With no previous state nothing is deleted, and emptied directories are left in place.
        /// </summary>
        static void PruneManagedFiles(ManagedState previous, HashSet<string> managedFiles)
        {
            if (previous == null) return;
            foreach (string rel0 in previous.Files)
            {
                if (managedFiles.Contains(rel0)) continue;
                var rel = NormalizeRelative(rel0);
                string path = Path.Combine(App.InstallDir, rel.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(path)) File.Delete(path);
            }
        }
    }
}
