using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using AlbeRia;
using Xunit;

public class WindowAndApiTests
{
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
    public void LogWindowShowsTheGamesLinesOnceAtATime()
    {
        GameConsoleForm.Reset();
        GameConsoleForm.AddLine("[main/INFO]: Setting user: Steve");
        using (var owner = new Form())
        {
            GameConsoleForm.Open(owner);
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
        Assert.StartsWith("{\"error\":", web.UploadString(url + "/api/settings", "{\"nick\""));
        Assert.Equal("404", web.DownloadString(url + "/nope"));
    }
}
