using Timeserver.App;
using Xunit;
using static Timeserver.Core.Tests.WindowHarness;

namespace Timeserver.Core.Tests;

/// <summary>The measuring jobs of the main window, driven through its buttons and keys.</summary>
public sealed class WindowJobTests
{
    [Fact]
    public void CheckButtonMeasuresEveryRowAndSavesTheRun()
    {
        Run(ui =>
        {
            ui.Click("_checkButton");

            var local = ui.Row("127.0.0.1");
            Assert.Equal(2, Value<int>(local, "Attempts"));
            Assert.Equal(2, Value<int>(local, "Successful"));
            Assert.StartsWith("2 of 2 successful · Stratum", Value<string>(local, "Status"));
            // time.windows.com is expected to stay unanswered here.
            Assert.Equal("0 of 2 successful", Value<string>(ui.Row("time.windows.com"), "Status"));
            Assert.Contains("127.0.0.1", ui.Get<Label>("_bestLabel").Text);
            var runs = SavedRuns();
            // Two runs: the automatic check at Shown and this click; the newest comes first.
            Assert.Equal(2, runs.Length);
            Assert.False(runs[0].Cancelled);
            Assert.Equal(2, runs[0].CheckCount);
            Assert.Equal(runs[0].Id, ((TestRunSummary)ui.Get<ComboBox>("_runSelector").SelectedItem!).Run.Id);
        });
    }

    [Fact]
    public void ControlDStartsAndStopsTheContinuousTestWhichIsSavedOnStop()
    {
        Run(ui =>
        {
            // Ctrl+D both starts and stops the continuous test.
            ui.Call("MainForm_KeyDown", ui.Window, new KeyEventArgs(Keys.Control | Keys.D));
            ui.PumpUntil(() => Value<int>(ui.Row("127.0.0.1"), "Attempts") >= 1);
            Assert.True(ui.Busy);
            Assert.Contains("continuous test", ui.Get<Label>("_regionLabel").Text);

            ui.Call("MainForm_KeyDown", ui.Window, new KeyEventArgs(Keys.Control | Keys.D));
            ui.PumpUntil(() => !ui.Busy);

            var run = SavedRuns()[0];
            Assert.True(run.Continuous);
            Assert.Contains(run.Servers, server => server.Server == "127.0.0.1" && server.Samples.Count >= 1 && server.Samples[0] is not null);
            Assert.Equal("Start continuous test", ui.Get<Button>("_continuousButton").Text);
        });
    }

    [Fact]
    public void MonitoringProbesTheSelectedServersFromTheTrayAndSavesEachRound()
    {
        Run(ui =>
        {
            foreach (var row in ui.Rows) Invoke(row, "set_Use", Value<string>(row, "Server") == "127.0.0.1");

            // Not waiting, because monitoring keeps the window busy and hidden until it stops.
            ui.Click("_monitorButton", waitWhileBusy: false);
            Assert.False(ui.Window.Visible);
            Assert.True(ui.Get<NotifyIcon>("_trayIcon").Visible);
            // The active-monitor file exists only while monitoring runs and is removed when it
            // ends.
            ui.PumpUntil(() => File.Exists(RunArchiveService.ActiveMonitorPath));
            ui.PumpUntil(() => !ui.Busy);

            var run = SavedRuns()[0];
            Assert.True(run.Continuous);
            Assert.False(run.Cancelled);
            Assert.Equal(["127.0.0.1"], run.Servers.Select(server => server.Server));
            // MonitorMaxChecks = 3 with a fixed one-second interval ends after exactly three
            // samples.
            Assert.Equal(3, run.Servers[0].Samples.Count(sample => sample is not null));
            Assert.False(File.Exists(RunArchiveService.ActiveMonitorPath));
        }, settings => { settings.MonitorIntervalMode = MonitorIntervalMode.Fixed; settings.MonitorIntervalSeconds = 1; settings.MonitorMaxChecks = 3; });
    }

    [Fact]
    public void MonitoringRefusesMixedSelectionsHidesOnCloseAndStopsFromTheTray()
    {
        Run(ui =>
        {
            // A leap-smear server together with standard servers must be refused.
            Invoke(ui.Row("time.google.com"), "set_Use", true);
            ui.Click("_monitorButton");
            Assert.Contains("must not be mixed", Assert.Single(ui.Messages));

            Invoke(ui.Row("time.google.com"), "set_Use", false);
            ui.Click("_monitorButton", waitWhileBusy: false);
            ui.PumpUntil(() => File.Exists(RunArchiveService.ActiveMonitorPath));
            // The active monitor's file is not listed among the saved runs.
            Assert.DoesNotContain(SavedRuns(), run => run.Id == "active-monitor");
            ui.Call("RestoreFromTray");
            ui.Window.Close();
            Assert.False(ui.Window.IsDisposed);
            Assert.False(ui.Window.Visible);

            ui.Get<ToolStripMenuItem>("_trayStopItem").PerformClick();
            ui.PumpUntil(() => !ui.Busy);
            Assert.True(SavedRuns()[0].Cancelled);
            ui.Get<ToolStripMenuItem>("_trayOpenItem").PerformClick();
            Assert.True(ui.Window.Visible);
        }, settings => { settings.MonitorIntervalMode = MonitorIntervalMode.Fixed; settings.MonitorIntervalSeconds = 600; });
    }

    [Fact]
    public void EscapeCancelsTheRunningCheckAndSavesThePartialRun()
    {
        Run(ui =>
        {
            // Five checks spread over 600 s keep the check running well after the first attempt.
            ui.Call("SetCheckCount", 5);
            ui.Set("_testPeriodSeconds", 600);
            ui.Click("_checkButton", waitWhileBusy: false);
            ui.PumpUntil(() => Value<int>(ui.Row("127.0.0.1"), "Attempts") == 1);

            ui.Call("MainForm_KeyDown", ui.Window, new KeyEventArgs(Keys.Escape));
            ui.PumpUntil(() => !ui.Busy);

            var run = SavedRuns()[0];
            Assert.True(run.Cancelled);
            // Only the attempt finished before Escape is kept.
            Assert.Equal(1, run.Servers.Max(server => server.Samples.Count));
        });
    }

    [Fact]
    public void SelectReliableKeepsServersWithEightyPercentAndPrefersStandardNtp()
    {
        Run(ui =>
        {
            ui.Call("LoadRun", Archive(("127.0.0.1", [10.0, null, 12.0, 11.0, 10.0]), ("time.windows.com", [20.0, null, null, 21.0, 22.0]), ("time.google.com", [5.0, 6.0, 5.0, 6.0, 5.0])), false);

            ui.Click("_selectButton");

            Assert.Equal(["127.0.0.1"], ui.Rows.Where(row => Value<bool>(row, "Use")).Select(row => Value<string>(row, "Server")));
        }, settings => settings.CheckCount = 5);
    }

    [Fact]
    public void AddButtonChecksTheNewServerAtOnceAndWarnsAboutInvalidOrKnownHosts()
    {
        Run(ui =>
        {
            var box = ui.Get<TextBox>("_customServer");
            box.Text = "no host!";
            ui.Click("_addButton");
            Assert.Contains("valid host name", Assert.Single(ui.Messages));

            box.Text = "127.0.0.1";
            ui.Click("_addButton");
            Assert.Contains("already in the list", ui.Get<ToolStripStatusLabel>("_status").Text);

            box.Text = " ::1 ";
            // The surrounding spaces are trimmed, and the new server is checked at once with the
            // two configured checks.
            ui.Click("_addButton");
            Assert.Equal(2, Value<int>(ui.Row("::1"), "Successful"));
            Assert.Equal(["127.0.0.1", "::1"], AppSettings.Load().CustomServers);
            Assert.Equal("", box.Text);
        });
    }

    [Fact]
    public void RowsAreReliableWithEightyPercentOfTheChecksRoundedUpAndAtLeastOne()
    {
        bool Eligible(int successes, int checks)
        {
            var row = Activator.CreateInstance(typeof(MainForm).GetNestedType("ServerRow", System.Reflection.BindingFlags.NonPublic)!, ["s", "x", false, "Standard-NTP", true, false])!;
            Invoke(row, "Restore", new ArchivedServerRun(true, "s", "x", false, "Standard-NTP", Enumerable.Repeat<double?>(5, successes).Concat(Enumerable.Repeat<double?>(null, checks - successes)).ToArray(), 2, "-"));
            return (bool)Invoke(row, "IsEligibleFor", checks)!;
        }
        // A row needs ceil(0.8 × checks) successes: 10 → 8, 3 → ceil(2.4) = 3, 1 → 1, so 7/10, 2/3
        // and 0/1 fail.
        Assert.Equal([true, false, true, false, true, false], new[] { Eligible(8, 10), Eligible(7, 10), Eligible(3, 3), Eligible(2, 3), Eligible(1, 1), Eligible(0, 1) });
    }

    /// <summary>
    /// The run started five minutes ago, and its check count is the longest sample list.
    /// </summary>
    internal static TestRunArchive Archive(params (string Server, double?[] Samples)[] servers)
        => new(RunArchiveService.Schema, Guid.NewGuid().ToString("N"), DateTime.Now.AddMinutes(-5), DateTime.Now, false, false, servers.Max(server => server.Samples.Length), 60, "Germany (DE)",
            servers.Select(server => new ArchivedServerRun(true, server.Server, "Test", false, "Standard-NTP", server.Samples, 2, "2026-12-13 10:00:00.000")).ToArray());
}
