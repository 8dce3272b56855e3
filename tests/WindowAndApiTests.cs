/*
 * Drives LauncherForm through its real controls, and drives HttpServer over loopback HTTP, while
 * Fixture.Reset puts shared App state back to a known start. The UI tests find controls by type
 * and caption and click them with PerformClick, then check App fields, files on disk or debug.log.
 * The API test starts a server on a free port. It checks status, settings writes kept through
 * App.SaveConfig and LoadConfig, Origin checks, malformed JSON and unknown paths.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AlbeRia;
using Xunit;

public class WindowAndApiTests
{
    /// <summary>
    /// Walks the control tree depth-first, yielding each child before its descendants, so controls
    /// nested inside panels are also found.
    /// </summary>
    static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control grandchild in All(child)) yield return grandchild;
        }
    }

    [Fact]
    public void WindowOpensWithTheSavedProfile()
    {
        Fixture.Reset();
        App.Nick = "Alex"; App.RamMB = 8192; App.InstallDir = "/games/atc";
        // The values are saved and then blanked in memory before LoadConfig, so the form can only
        // show them if they came back from the config file.
        App.SaveConfig();
        App.Nick = ""; App.RamMB = 6144; App.InstallDir = "";
        App.LoadConfig();
        using (var form = new LauncherForm())
        {
            var controls = All(form).ToList();
            Assert.Contains(controls, c => c is TextBox && c.Text == "Alex");
            Assert.Contains(controls, c => c is TextBox && c.Text == "/games/atc");
            Assert.Contains(controls, c => c is NumericUpDown && ((NumericUpDown)c).Value == 8192);
            Assert.Contains(controls, c => c is ForgeButton && c.Text == "ИГРАТЬ");
            Assert.Single(controls.OfType<ForgeProgress>());
        }
    }

    [Fact]
    public void ModsFolderButtonCreatesTheFolderAndOpensIt()
    {
        string typed = Path.Combine(Fixture.Reset(), "typed dir");
        using (var form = new LauncherForm())
        using (var closeMessage = new Timer { Interval = 300 })
        {
            form.Show();
            All(form).OfType<TextBox>().Single(c => c.Text == App.InstallDir).Text = typed;
            // Every 300 ms the timer closes every open form except the launcher, so a window that
            // the button opens cannot block the test.
            closeMessage.Tick += delegate { foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) open.Close(); };
            closeMessage.Start();
            All(form).OfType<ForgeButton>().Single(c => c.Text == "ПАПКА МОДОВ").PerformClick();
        }
        // The path typed into the box becomes App.InstallDir once the button is clicked, and the
        // mods folder is created under it.
        Assert.Equal(typed, App.InstallDir);
        Assert.True(Directory.Exists(Fixture.Installed(".minecraft/mods")));
    }

    [Fact]
    public void PlayClickedTwiceStartsOneGame()
    {
        string dir = Fixture.Reset();
        Fixture.HostPack(dir);
        Installer.Run(App.BaseUrl, true);
        using (var form = new LauncherForm())
        {
            form.Show();
            var play = All(form).OfType<ForgeButton>().Single(c => c.Text == "ИГРАТЬ");
            play.PerformClick();
            play.PerformClick();
            // The loop waits up to 5 s for App.GameProc, then one more second gives a second
            // launch time to reach debug.log. Exactly one "Launching javaw" line must be logged.
            for (int i = 0; i < 100 && App.GameProc == null; i++) System.Threading.Thread.Sleep(50);
            System.Threading.Thread.Sleep(1000);
        }
        Assert.Single(Regex.Matches(File.ReadAllText(Path.Combine(dir, "debug.log")), "Launching javaw").Cast<Match>());
    }

    [Fact]
    public void LogWindowShowsTheGamesLinesOnceAtATime()
    {
        GameConsoleForm.Reset();
        GameConsoleForm.AddLine("[main/INFO]: Setting user: Steve");
        using (var owner = new Form())
        {
            GameConsoleForm.Open(owner);
            // A second Open call must reuse the existing window, and a line added before Open must
            // already be in its text box.
            GameConsoleForm.Open(owner);
            var windows = Application.OpenForms.OfType<GameConsoleForm>().ToList();
            Assert.Single(windows);
            Assert.Contains("Setting user: Steve", All(windows[0]).OfType<TextBox>().Single().Text);
            windows[0].Close();
        }
    }

    [Fact]
    public void ApiAnswersStatusSettingsErrorsAndUnknownPaths()
    {
        Fixture.Reset();
        // Binding to port 0 makes the OS choose a free port. The listener is stopped so HttpServer
        // can take that same port.
        var spare = new TcpListener(IPAddress.Loopback, 0);
        spare.Start();
        int port = ((IPEndPoint)spare.LocalEndpoint).Port;
        spare.Stop();
        new HttpServer(port).Start();
        string url = "http://127.0.0.1:" + port;
        var web = new WebClient { Encoding = Encoding.UTF8 };

        var status = Json.Parse(web.DownloadString(url + "/api/status"));
        Assert.Equal("Steve", status["nick"]);
        Assert.Equal(false, status["installed"]);
        Assert.Equal("{\"ok\":true}", web.UploadString(url + "/api/settings", "{\"nick\":\"Алекс\",\"ram\":8192,\"path\":\"/games/atc\"}"));
        App.Nick = ""; App.RamMB = 0; App.InstallDir = "";
        App.LoadConfig();
        Assert.Equal("Алекс", App.Nick);
        Assert.Equal(8192, App.RamMB);
        Assert.Equal("/games/atc", App.InstallDir);
        // A foreign Origin must be refused with a non-success status, which WebClient raises as
        // WebException. The stored nick must stay unchanged.
        web.Headers["Origin"] = "http://some-site.example";
        Assert.Throws<WebException>(() => web.UploadString(url + "/api/settings", "{\"nick\":\"Mallory\"}"));
        App.LoadConfig();
        Assert.Equal("Алекс", App.Nick);
        web.Headers["Origin"] = url;
        Assert.Equal("{\"ok\":true}", web.UploadString(url + "/api/settings", "{\"nick\":\"Alex\"}"));
        // Truncated JSON gets a body starting with an error object rather than a failed request,
        // and an unknown path answers with the text "404".
        Assert.StartsWith("{\"error\":", web.UploadString(url + "/api/settings", "{\"nick\""));
        Assert.Equal("404", web.DownloadString(url + "/nope"));
    }
}
