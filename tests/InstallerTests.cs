using System.IO;
using AlbeRia;
using Xunit;

public class InstallerTests
{
    const string Mod = ".minecraft/mods/a.jar", Config = ".minecraft/config/b.txt";

    [Fact]
    public void NewInstallDownloadsAndRecordsEveryFile()
    {
        string dir = Fixture.Reset();
        Fixture.Host(dir, Mod, "A", Config, "B");
        Installer.Run(App.BaseUrl, true);
        Assert.Equal("", App.LastError);
        Assert.Equal("Готово", App.Stage);
        Assert.Equal("A", File.ReadAllText(Fixture.Installed(Mod)));
        Assert.Equal("B", File.ReadAllText(Fixture.Installed(Config)));
        string state = File.ReadAllText(Fixture.Installed(".minecraft/.melsalin-managed-files.json"));
        Assert.Contains(Mod, state);
        Assert.Contains(Config, state);
    }

    [Fact]
    public void UnchangedManifestWithoutForceCheckDownloadsNothing()
    {
        string dir = Fixture.Reset();
        Fixture.Host(dir, Mod, "A");
        Installer.Run(App.BaseUrl, true);
        // The local file is altered and the hosted files deleted, so this run passes only if it
        // neither verifies nor downloads anything.
        File.WriteAllText(Fixture.Installed(Mod), "changed");
        Directory.Delete(Path.Combine(dir, "host", "files"), true);
        Installer.Run(App.BaseUrl);
        Assert.Equal("", App.LastError);
        Assert.Equal("Сборка актуальна", App.Stage);
        Assert.Equal("changed", File.ReadAllText(Fixture.Installed(Mod)));
    }

    [Fact]
    public void ChangedManifestRemovesOnlyFilesTheLauncherInstalled()
    {
        string dir = Fixture.Reset();
        Fixture.Host(dir, Mod, "A", Config, "B");
        Installer.Run(App.BaseUrl, true);
        // own.jar is in neither the manifest nor the managed list, so it must survive the cleanup.
        File.WriteAllText(Fixture.Installed(".minecraft/mods/own.jar"), "mine");
        // Host rewrites the manifest with only Mod and new content, so Config drops out of it.
        Fixture.Host(dir, Mod, "A2");
        Installer.Run(App.BaseUrl, true);
        Assert.Equal("", App.LastError);
        Assert.Equal("A2", File.ReadAllText(Fixture.Installed(Mod)));
        Assert.False(File.Exists(Fixture.Installed(Config)));
        Assert.True(File.Exists(Fixture.Installed(".minecraft/mods/own.jar")));
    }

    [Fact]
    public void Sha1MismatchAndAPathOutsideTheFolderEndInLastError()
    {
        string dir = Fixture.Reset();
        Fixture.Host(dir, Mod, "A");
        // The manifest keeps the right size but a wrong checksum, so the download must be rejected
        // and nothing left at the target.
        File.WriteAllText(Path.Combine(dir, "host", "manifest.json"), "{\"files\":[{\"path\":\"" + Mod + "\",\"size\":1,\"sha1\":\"0000\"}]}");
        Installer.Run(App.BaseUrl, true);
        Assert.Contains("SHA1 mismatch", App.LastError);
        Assert.Equal("Ошибка", App.Stage);
        Assert.False(File.Exists(Fixture.Installed(Mod)));

        // A path with .. must be refused before writing: the error names it and no file appears
        // beside the install folder.
        Fixture.Host(dir, "../escaped.txt", "X");
        Installer.Run(App.BaseUrl, true);
        Assert.Contains("../escaped.txt", App.LastError);
        Assert.False(File.Exists(Path.Combine(App.InstallDir, "..", "escaped.txt")));
    }
}
