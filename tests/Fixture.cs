using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using AlbeRia;

// App's state is static: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Fixture
{
    public static readonly string Repo;

    /// <summary>Finds the checkout above the test's folder and puts the stand-ins of stubs/bin first on PATH.</summary>
    static Fixture()
    {
        Repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(Repo, "stubs"))) Repo = Path.GetDirectoryName(Repo.TrimEnd(Path.DirectorySeparatorChar));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// A new temporary folder with App's state pointing into it: the config, debug.log, an install
    /// folder whose path holds a space, and a file:// launcher host at host/.
    /// </summary>
    public static string Reset()
    {
        string dir = Path.Combine(Path.GetTempPath(), "alberia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "host"));
        App.AgentDir = dir;
        App.ConfigPath = Path.Combine(dir, "launcher-config.json");
        App.InstallDir = Path.Combine(dir, "install dir");
        App.BaseUrl = new Uri(Path.Combine(dir, "host")).AbsoluteUri;
        App.Nick = "Steve"; App.RamMB = 6144; App.LastError = ""; App.Stage = ""; App.Downloading = false; App.GameProc = null;
        return dir;
    }

    /// <summary>Puts files (path, content, path, content, …) on the host with a manifest of their sizes and SHA-1.</summary>
    public static void Host(string dir, params string[] pathThenContent)
    {
        var entries = new List<string>();
        for (int i = 0; i < pathThenContent.Length; i += 2)
        {
            string file = Path.Combine(dir, "host", "files", pathThenContent[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, pathThenContent[i + 1]);
            string sha1 = BitConverter.ToString(SHA1.Create().ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
            entries.Add("{\"path\":\"" + pathThenContent[i] + "\",\"size\":" + new FileInfo(file).Length + ",\"sha1\":\"" + sha1 + "\"}");
        }
        File.WriteAllText(Path.Combine(dir, "host", "manifest.json"), "{\"files\":[" + string.Join(",", entries) + "]}");
    }

    /// <summary>Puts the stand-in host's pack (stubs/launcher-host/pack) on the host.</summary>
    public static void HostPack(string dir)
    {
        string pack = Path.Combine(Repo, "stubs", "launcher-host", "pack");
        var files = new List<string>();
        foreach (string file in Directory.GetFiles(pack, "*", SearchOption.AllDirectories))
        {
            files.Add(file.Substring(pack.Length + 1).Replace('\\', '/'));
            files.Add(File.ReadAllText(file));
        }
        Host(dir, files.ToArray());
    }

    public static string Installed(string rel)
    {
        return Path.Combine(App.InstallDir, rel.Replace('/', Path.DirectorySeparatorChar));
    }
}
