/*
 * Checks the launcher's self-update logic against a local host folder that Fixture.Reset prepares.
 * One test rewrites launcher.json with several versions to see which count as newer. The other
 * points App.BaseUrl at a missing path and checks that a button-started check fails into an error
 * state.
 */
using System.IO;
using System.Threading;
using System.Windows.Forms;
using AlbeRia;
using Xunit;

public class SelfUpdateTests
{
    [Fact]
    public void OnlyANewerVersionIsFound()
    {
        string dir = Fixture.Reset();
        // Since 1.4.10 must count as newer while 1.4.2 must not, version parts are compared as
        // numbers rather than as text.
        foreach (var host in new[] { new { Version = "1.4.10", Newer = true }, new { Version = "1.4.2", Newer = false }, new { Version = "1.3.9", Newer = false } })
        {
            File.WriteAllText(Path.Combine(dir, "host", "launcher.json"), "{\"version\":\"" + host.Version + "\",\"sha1\":\"0\"}");
            Assert.Equal(host.Newer, SelfUpdate.FindNewer() != null);
        }
    }

    [Fact]
    public void ButtonCheckAgainstAnUnreachableHostShowsTheError()
    {
        Fixture.Reset();
        App.BaseUrl += "/missing";
        using (var status = new Label())
        using (var button = new ForgeButton())
        {
            SelfUpdate.CheckAsync(null, status, button);
            Assert.Equal("ПРОВЕРКА ОБНОВЛЕНИЙ ЛАУНЧЕРА", status.Text);
            Assert.False(button.Enabled);
            // The status text and disabled button are checked right after CheckAsync returns, so
            // it sets them before its work finishes. Polling then waits up to 100 × 50 ms, about 5
            // s, for App.Downloading to clear.
            for (int i = 0; i < 100 && App.Downloading; i++) Thread.Sleep(50);
        }
        Assert.False(App.Downloading);
        Assert.Equal("Ошибка", App.Stage);
        Assert.NotEmpty(App.LastError);
    }
}
