using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Timeserver.App;
using Xunit;
using static Timeserver.Core.Tests.WindowHarness;

namespace Timeserver.Core.Tests;

/// <summary>The program's start and the jobs that write the Windows time configuration.</summary>
public sealed class ProgramTests
{
    [Fact]
    public void MainWarnsAboutTempAndOpensTheWindowWithTheNewestRunInsteadOfChecking()
    {
        // open is false because Main opens the window itself; WhenWindowOpens inspects it and then
        // ends it.
        Run(ui =>
        {
            // A saved run makes the window load that run instead of starting a check, so the
            // archived samples 3/4 appear.
            RunArchiveService.Save(WindowJobTests.Archive(("127.0.0.1", [3.0, 4.0])));
            var temp = Environment.GetEnvironmentVariable("TEMP");
            (string[] Menu, int Tabs, string Samples, bool Busy) seen = default;
            ui.WhenWindowOpens = () =>
            {
                seen = (ui.Window.MainMenuStrip!.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray(), ui.Get<TabControl>("_views").TabCount,
                    string.Join("/", Value<IReadOnlyList<double?>>(ui.Row("127.0.0.1"), "Samples")), ui.Busy);
                ui.Call("RequestExit");
            };
            // An unset TEMP makes Main warn, in German regardless of the English setting.
            Environment.SetEnvironmentVariable("TEMP", null);
            int exitCode;
            // TEMP is restored in finally so later tests still get a temporary path.
            try { exitCode = ui.Main(); }
            finally { Environment.SetEnvironmentVariable("TEMP", temp); }

            Assert.Equal(0, exitCode);
            Assert.Contains("TEMP ist nicht gesetzt.", Assert.Single(ui.Messages));
            Assert.Equal(["File", "View", "Settings", "Registry", "Help"], seen.Menu);
            Assert.Equal(3, seen.Tabs);
            Assert.Equal("3/4", seen.Samples);
            Assert.False(seen.Busy);
        }, open: false);
    }

    [Fact]
    public void NoCheckStartsByItselfWhileAnUpdateIsRequired()
    {
        Run(ui =>
        {
            Assert.Equal(0, Value<int>(ui.Row("127.0.0.1"), "Attempts"));
            Assert.False(ui.Get<Button>("_checkButton").Enabled);
            Assert.Contains("Update 9.0.0 is required", ui.Get<ToolStripStatusLabel>("_status").Text);
        }, settings => { settings.UpdateAvailableVersion = "9.0.0"; settings.UpdateFirstSeenDate = DateTime.Today.AddDays(-100).ToString("yyyy-MM-dd"); });
    }

    [Fact]
    public void ApplyButtonRechecksTheSelectionAndWritesTheLowestMedianAsDefault()
    {
        Run(ui =>
        {
            foreach (var row in ui.Rows) Invoke(row, "set_Use", Value<string>(row, "Server") is "127.0.0.1" or "time.windows.com");
            ui.Click("_applyButton");

            Assert.Contains("1 time servers applied; the default is 127.0.0.1", Assert.Single(ui.Messages));
            Assert.Equal(["127.0.0.1", "time.windows.com"], SavedRuns()[0].Servers.Select(server => server.Server).OrderBy(server => server));
            using var servers = Registry.LocalMachine.OpenSubKey(CoreServiceTests.ServersPath)!;
            // The unnamed value holds the number of the default entry; that entry's value is the
            // host.
            Assert.Equal("127.0.0.1", servers.GetValue(servers.GetValue("") as string));
        });
    }

    [Fact]
    public void ApplyArgumentWritesTheRequestedServersAndEndsWithZero()
    {
        Run(ui =>
        {
            // --apply takes Base64 of the UTF-8 JSON of an ApplyRequest: servers, default, german.
            var request = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Program.ApplyRequest(["127.0.0.1", "::1"], "::1", true))));

            Assert.Equal(0, ui.Main("--apply", request));

            Assert.StartsWith("2 Zeitserver übernommen; Standard ist ::1", Assert.Single(ui.Messages));
            using var parameters = Registry.LocalMachine.OpenSubKey(CoreServiceTests.ParametersPath)!;
            // The default ::1 comes first even though it was listed second.
            Assert.Equal("::1,0x9 127.0.0.1,0xa", parameters.GetValue("NtpServer"));
        }, open: false);
    }
}
