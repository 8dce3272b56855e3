using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using AlbeRia;
using Xunit;

public class LaunchTests
{
    // The offline UUID of "Steve": version 3 of MD5("OfflinePlayer:Steve").
    const string SteveUuid = "5627dd98e6be3c21b8a8e92344183641";

    static string GameLog()
    {
        return File.ReadAllText(Fixture.Installed(".minecraft/logs/latest.log"));
    }

    [Fact]
    public void PlayFromAFolderWithASpaceGivesTheGameTheProfile()
    {
        string dir = Fixture.Reset();
        Fixture.HostPack(dir);
        App.RamMB = 3072;
        // false means no quick-play join, so --quickPlayMultiplayer must be absent.
        LaunchRunner.Run(false);
        Assert.Equal("", App.LastError);
        // Run returns once the game starts, so the test waits for exit before reading the log.
        App.GameProc.WaitForExit();
        string log = GameLog();
        Assert.Contains("-Xmx3072M ", log);
        Assert.Contains("--username Steve ", log);
        Assert.Contains("--uuid " + SteveUuid + " ", log);
        Assert.Contains(" cpw.mods.bootstraplauncher.BootstrapLauncher ", log);
        Assert.DoesNotContain("--quickPlayMultiplayer", log);
        // The classpath is the text between -cp and the next -D option, split on the platform
        // separator; every entry must exist on disk.
        string[] classpath = Regex.Match(log, " -cp (.*?) -D").Groups[1].Value.Split(Path.PathSeparator);
        Assert.Equal(5, classpath.Length);
        Assert.All(classpath, entry => Assert.True(File.Exists(entry), entry));
    }

    [Fact]
    public void MissingVersionFileEndsInLastErrorWithoutAGame()
    {
        string dir = Fixture.Reset();
        // An empty manifest installs nothing, so the version file is missing and Run must stop
        // with its name in LastError, no process and Downloading cleared.
        Fixture.Host(dir);
        LaunchRunner.Run(true);
        Assert.Contains("neoforge-21.1.244.json", App.LastError);
        Assert.Null(App.GameProc);
        Assert.False(App.Downloading);
    }

    /// <summary>Runs the built exe as its users do, against the test's host and with its own data folder.</summary>
    static int RunAgent(string dir, string args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlbeRia-Agent.exe"), args) { UseShellExecute = false };
        // The base URL and XDG_DATA_HOME point the exe at the test's host and folder; the install
        // lands under dir/AlbeRia/ATC8, as the checks after each run assume.
        start.EnvironmentVariables["ALBERIA_BASE_URL"] = App.BaseUrl;
        start.EnvironmentVariables["XDG_DATA_HOME"] = dir;
        using (var agent = Process.Start(start))
        {
            agent.WaitForExit();
            return agent.ExitCode;
        }
    }

    [Fact]
    public void InstallCommandExitsZeroOnlyWhenThePackIsInstalled()
    {
        string dir = Fixture.Reset();
        Fixture.HostPack(dir);
        Assert.Equal(0, RunAgent(dir, "--install"));
        App.InstallDir = Path.Combine(dir, "AlbeRia", "ATC8");
        Assert.True(File.Exists(Fixture.Installed(".minecraft/versions/neoforge-21.1.244/neoforge-21.1.244.json")));
        // A host path without a manifest must make --install exit with 1.
        App.BaseUrl += "/missing";
        Assert.Equal(1, RunAgent(dir, "--install"));
    }

    [Fact]
    public void LaunchCommandJoinsTheServerAsTheGivenNickAndWaitsForTheGame()
    {
        string dir = Fixture.Reset();
        Fixture.HostPack(dir);
        App.BaseUrl = App.BaseUrl.Replace("file:///", "file://localhost/");
        Assert.Equal(0, RunAgent(dir, "--launch Alex"));
        App.InstallDir = Path.Combine(dir, "AlbeRia", "ATC8");
        string log = GameLog();
        Assert.Contains("Setting user: Alex", log);
        Assert.Contains("Connecting to localhost", log);
        // The exit code is read only after the agent exits, and the log must already show that the
        // game stopped.
        Assert.Contains("Stopping!", log);
    }
}
