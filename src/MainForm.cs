/*
 * Builds the main window's menu bar and tray icon, runs the update check with its grace period,
 * and saves, loads, exports and imports archived test runs. The update check stores the last check
 * date, the offered version and the date that version was first seen in _settings.
 * ApplyRememberedUpdateState turns those three values into a status line and the enabled state of
 * the test and write controls. Closing the window may be turned into minimising to the tray, which
 * RequestExit can override through _exitRequested. Saved runs pass through RunArchiveService into
 * the run selector, and _refreshingRunSelector keeps selection events from loading a run while
 * that list is rebuilt.
 */
using System.Diagnostics;
using System.Globalization;

namespace Timeserver.App;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Creates a new MenuStrip on each call. Every label is chosen by T when the menu is built, so
    /// the labels follow a language change only when the menu is built again.
    /// </summary>
    private MenuStrip BuildMenu()
    {
        var menu = new MenuStrip();

        var file = new ToolStripMenuItem(T("Datei", "File"));

        // Dropdown: Exportieren in allen Formaten (inkl. HTML).
        var export = new ToolStripMenuItem(T("Exportieren", "Export"));
        // Each lambda captures its own loop variable, so every item passes its own label to
        // Export. The HTML entry passes its translated label, so Export receives a
        // language-dependent string for that one format.
        foreach (var format in new[] { "CSV", "TXT", "JSON", "XML", "ODS", "XLS", T("Webseite (HTML)", "Website (HTML)") })
            export.DropDownItems.Add(format, null, (_, _) => Export(format));

        // Dropdown: Gesamtgrafik inkl. Zwischenablage.
        var chartExport = new ToolStripMenuItem(T("Gesamtgrafik exportieren", "Export combined chart"));
        // The clipboard entry is routed through ExportChart like the image formats, and it also
        // passes its translated label.
        foreach (var format in new[] { "PNG", "JPG", "BMP", "SVG", T("In Zwischenablage kopieren", "Copy to clipboard") })
            chartExport.DropDownItems.Add(format, null, (_, _) => ExportChart(format));

        export.DropDownItems.Add(new ToolStripSeparator());
        export.DropDownItems.Add(chartExport);

        var exportRun = new ToolStripMenuItem(T("Prüflauf exportieren …", "Export test run …"));
        exportRun.Click += (_, _) => ExportCurrentRun();
        var importRun = new ToolStripMenuItem(T("Prüflauf importieren …", "Import test run …"));
        importRun.Click += (_, _) => ImportRun();

        file.DropDownItems.Add(export);
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(exportRun);
        file.DropDownItems.Add(importRun);
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(T("Beenden", "Exit"), null, (_, _) => RequestExit());

        var view = new ToolStripMenuItem(T("Ansicht", "View"));
        // The View menu is refilled each time it opens, so its entries reflect the state at that
        // moment rather than at build time.
        view.DropDownOpening += (_, _) => PopulateViewMenu(view);
        var settings = new ToolStripMenuItem(T("Einstellungen", "Settings"));
        var checkCount = new ToolStripMenuItem(T("Anzahl der Prüfungen …", "Number of checks …"));
        checkCount.Click += (_, _) => ShowCheckCountDialog();
        var period = new ToolStripMenuItem(T("Zeitraum der Prüfungen …", "Test period …"));
        period.Click += (_, _) => ShowTestPeriodDialog();
        var serverLimit = new ToolStripMenuItem(T("Maximale Anzahl der Zeitserver …", "Maximum number of time servers …"));
        serverLimit.Click += (_, _) => ShowMaxServerCountDialog();
        var monitorSettings = new ToolStripMenuItem(T("Überwachung einstellen …", "Configure monitoring …"));
        monitorSettings.Click += (_, _) => ShowMonitorSettingsDialog();
        var language = new ToolStripMenuItem(T("Sprache", "Language"));
        // The initial check marks mirror the saved language; clicking an item calls
        // ChangeLanguage, which persists the choice.
        var german = new ToolStripMenuItem("Deutsch") { Checked = _settings.Language == UiLanguage.German, CheckOnClick = true };
        var english = new ToolStripMenuItem("English") { Checked = _settings.Language == UiLanguage.English, CheckOnClick = true };
        german.Click += (_, _) => ChangeLanguage(UiLanguage.German);
        english.Click += (_, _) => ChangeLanguage(UiLanguage.English);
        language.DropDownItems.AddRange(new ToolStripItem[] { german, english });
        settings.DropDownItems.AddRange(new ToolStripItem[] { checkCount, period, serverLimit, monitorSettings, language });

        var registry = new ToolStripMenuItem("Registry");
        registry.DropDownItems.Add(T("Aktuelle Einträge ansehen", "View current entries"), null, (_, _) => ShowRegistryEntries());
        registry.DropDownItems.Add(T("W32Time-Parameter aufrufen", "Open W32Time parameters"), null, (_, _) => OpenRegistryKey(@"SYSTEM\CurrentControlSet\Services\W32Time\Parameters"));
        registry.DropDownItems.Add(T("Windows-Serverliste aufrufen", "Open Windows server list"), null, (_, _) => OpenRegistryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\DateTime\Servers"));

        // Hilfe: Hilfe + Info.
        var help = new ToolStripMenuItem(T("Hilfe", "Help"));
        help.DropDownItems.Add(T("Hilfe anzeigen", "Show help"), null, (_, _) => ShowHelp());
        // manual: true makes the check run even if one already ran today, and lets it show message
        // boxes for every outcome.
        help.DropDownItems.Add(T("Auf Updates prüfen …", "Check for updates …"), null, async (_, _) => await CheckForUpdatesAsync(manual: true));
        help.DropDownItems.Add(T("Info", "About"), null, (_, _) => ShowInformation());

        menu.Items.AddRange(new ToolStripItem[] { file, view, settings, registry, help });
        return menu;
    }

    /// <summary>
    /// Non-manual calls skip the network when the stored check date is today and only reapply the
    /// remembered state. Otherwise the result either leaves the remembered version untouched (on
    /// failure), clears it (when no update exists), or stores it together with its first-seen date.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        var today = DateTime.Today;
        // The parse fails for an empty or malformed stored date, and then the check runs.
        if (!manual && DateTime.TryParseExact(_settings.UpdateLastCheckDate, "yyyy-MM-dd", null,
            DateTimeStyles.None, out var lastCheckDate) && lastCheckDate.Date == today)
        {
            ApplyRememberedUpdateState(notify: false);
            return;
        }

        if (manual)
            UpdateStatus(T("Suche nach Updates …", "Checking for updates …"));
        var result = await new UpdateService().CheckAsync();
        // The date is recorded before the result is inspected, so a failed check also counts as
        // today's check, and no automatic retry happens until the next day.
        _settings.UpdateLastCheckDate = today.ToString("yyyy-MM-dd");

        if (!result.Success)
        {
            // The remembered version and first-seen date are kept, so a network failure neither
            // clears a running grace period nor starts a new one.
            _settings.Save();
            ApplyRememberedUpdateState(notify: false);
            if (manual)
                MessageBox.Show(T("Die Updateprüfung ist derzeit nicht erreichbar. Die App bleibt nutzbar; ein Netzwerkfehler startet keine Aktualisierungsfrist.", "The update check is currently unavailable. The app remains usable; a network failure does not start an update grace period."), T("Updateprüfung", "Update check"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!result.UpdateAvailable)
        {
            // Clearing both values means that a later offer starts a fresh grace period from the
            // day it is first seen.
            _settings.UpdateAvailableVersion = "";
            _settings.UpdateFirstSeenDate = "";
            _settings.Save();
            SetUpdateRequired(false);
            UpdateStatus(T("Die installierte Version ist aktuell.", "The installed version is up to date."));
            if (manual)
                MessageBox.Show(T("Windows-Zeitserver 1.9.2 ist aktuell.", "Windows Timeserver 1.9.2 is up to date."), T("Updateprüfung", "Update check"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The first-seen date is reset only when a different version is offered, compared
        // case-insensitively, or when the stored date is unreadable. Seeing the same version again
        // keeps its original date, so the countdown continues across runs.
        if (!string.Equals(_settings.UpdateAvailableVersion, result.LatestVersion, StringComparison.OrdinalIgnoreCase)
            || !DateTime.TryParseExact(_settings.UpdateFirstSeenDate, "yyyy-MM-dd", null, DateTimeStyles.None, out _))
        {
            _settings.UpdateFirstSeenDate = today.ToString("yyyy-MM-dd");
        }

        _settings.UpdateAvailableVersion = result.LatestVersion;
        _settings.Save();
        // Only this path passes the service's URL and grace days; the skip and failure paths fall
        // back to the parameter defaults.
        ApplyRememberedUpdateState(notify: true, result.WebsiteUrl, result.GraceDays);
    }

    /// <summary>
    /// Works from the stored settings alone, so it can run without network access. A missing
    /// remembered version, or one that UpdatePolicy.CompareVersions does not rank above the current
    /// version, unblocks the controls.
    /// </summary>
    private void ApplyRememberedUpdateState(
        bool notify,
        string websiteUrl = "https://software.example/WindowsZeitserver/",
        int graceDays = 90)
    {
        if (string.IsNullOrWhiteSpace(_settings.UpdateAvailableVersion)
            || UpdatePolicy.CompareVersions(_settings.UpdateAvailableVersion, UpdateService.CurrentVersion) <= 0)
        {
            SetUpdateRequired(false);
            return;
        }

        // An unreadable first-seen date counts as today, which gives the full grace period.
        var firstSeen = DateTime.TryParseExact(_settings.UpdateFirstSeenDate, "yyyy-MM-dd", null, DateTimeStyles.None, out var date)
            ? date
            : DateTime.Today;
        var remaining = UpdatePolicy.RemainingDays(firstSeen, DateTime.Today, graceDays);
        // Controls are blocked only when UpdatePolicy.RemainingDays returns exactly 0; any other
        // value just produces the countdown message.
        var required = remaining == 0;
        SetUpdateRequired(required);
        var message = required
            ? T($"Update {_settings.UpdateAvailableVersion} ist erforderlich. Prüf- und Schreibfunktionen bleiben bis zur Aktualisierung gesperrt.",
                $"Update {_settings.UpdateAvailableVersion} is required. Test and write functions remain blocked until the update is installed.")
            : T($"Update {_settings.UpdateAvailableVersion} ist verfügbar; noch {remaining} Tage bis zur erforderlichen Aktualisierung.",
                $"Update {_settings.UpdateAvailableVersion} is available; {remaining} days remain before the update is required.");
        UpdateStatus(message);
        // Without notify, only the status line changes and no dialog appears.
        if (!notify) return;

        var open = MessageBox.Show(
            message + "\n\n" + T("Downloadseite jetzt öffnen?", "Open the download page now?"),
            T("Update verfügbar", "Update available"),
            MessageBoxButtons.YesNo,
            required ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        if (open == DialogResult.Yes)
            Process.Start(new ProcessStartInfo(websiteUrl) { UseShellExecute = true });
    }

    /// <summary>
    /// The flag is always stored. While _busy is set the controls are left as they are, so a
    /// running operation keeps its own enabled state.
    /// </summary>
    private void SetUpdateRequired(bool required)
    {
        _updateRequired = required;
        if (_busy) return;
        foreach (var control in new Control[] { _checkButton, _continuousButton, _monitorButton, _selectButton, _addButton, _applyButton, _customServer })
            control.Enabled = !required;
    }

    private void ConfigureTray()
    {
        _trayOpenItem.Click += (_, _) => RestoreFromTray();
        // The null-conditional call makes this item do nothing when no monitoring is running.
        _trayStopItem.Click += (_, _) => _monitorCancellation?.Cancel();
        _trayExitItem.Click += (_, _) => RequestExit();
        _trayMenu.Items.AddRange(new ToolStripItem[] { _trayOpenItem, _trayStopItem, new ToolStripSeparator(), _trayExitItem });
        _trayIcon.Icon = Icon;
        _trayIcon.ContextMenuStrip = _trayMenu;
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        UpdateTrayTexts();
    }

    private void UpdateTrayTexts()
    {
        _trayIcon.Text = T("Windows-Zeitserver – Überwachung", "Windows Timeserver – monitoring");
        _trayOpenItem.Text = T("Öffnen", "Open");
        _trayStopItem.Text = T("Abruf stoppen und auswerten", "Stop requests and evaluate");
        // The enabled state is only updated when this method runs, so it reflects
        // _monitorCancellation at the time of that call.
        _trayStopItem.Enabled = _monitorCancellation != null;
        _trayExitItem.Text = T("Beenden", "Exit");
    }

    private void RestoreFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The tray icon is made visible before the window is hidden, so the application stays
    /// reachable.
    /// </summary>
    private void MinimizeToTray()
    {
        _trayIcon.Visible = true;
        WindowState = FormWindowState.Minimized;
        Hide();
    }

    private void RequestExit()
    {
        // The flag must be set before Close so that OnFormClosing sees it and lets the form close
        // even while monitoring runs.
        _exitRequested = true;
        Close();
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // TrayClosePolicy decides from three facts: whether monitoring runs, whether RequestExit
        // was used, and whether the user closed the window. Cancelling the event keeps the form
        // alive in the tray.
        if (TrayClosePolicy.ShouldMinimize(_monitorCancellation != null, _exitRequested, e.CloseReason == CloseReason.UserClosing))
        {
            e.Cancel = true;
            MinimizeToTray();
            return;
        }

        if (_monitorCancellation != null)
            SaveMonitorSnapshot(cancelled: true);
        // All three operations are cancelled; a token that is null is skipped.
        _checkCancellation?.Cancel();
        _continuousCancellation?.Cancel();
        _monitorCancellation?.Cancel();
    }

    private void ChangeLanguage(UiLanguage language)
    {
        _settings.Language = language;
        // The choice is persisted before the deferred rebuild runs.
        _settings.Save();
        // Das aufrufende Sprachauswahl-Element darf erst fertig zurückkehren,
        // bevor das Menü neu aufgebaut wird.
        BeginInvoke(new Action(ApplyLanguage));
    }

    /// <summary>
    /// Rebinds the selector and selects the entry whose path matches selectedPath, compared
    /// case-insensitively. The flag stays set inside try/finally, so LoadSelectedRun ignores the
    /// selection changes this causes, even if listing throws.
    /// </summary>
    private void RefreshRunSelector(string? selectedPath = null)
    {
        _refreshingRunSelector = true;
        try
        {
            var runs = RunArchiveService.List();
            // Setting DataSource to null first forces a full rebind of the new list.
            _runSelector.DataSource = null;
            _runSelector.DataSource = runs.ToList();
            // With no runs the selector stays empty and nothing is selected.
            if (runs.Count == 0) return;

            var index = selectedPath == null
                ? 0
                : runs.ToList().FindIndex(item => string.Equals(item.Path, selectedPath, StringComparison.OrdinalIgnoreCase));
            // FindIndex returns -1 for an unknown path, and Math.Max turns that into the first
            // entry.
            _runSelector.SelectedIndex = Math.Max(0, index);
        }
        finally
        {
            _refreshingRunSelector = false;
        }
    }

    /// <summary>
    /// Treats the first entry returned by RunArchiveService.List as the latest run. It returns
    /// false when there is none, and it loads quietly without starting a test.
    /// </summary>
    private bool TryLoadLatestRun()
    {
        var latest = RunArchiveService.List().FirstOrDefault();
        if (latest == null) return false;
        LoadRun(latest.Run, announce: false);
        UpdateStatus(T($"Letzten Prüflauf vom {latest.Run.CompletedAt:dd.MM.yyyy HH:mm:ss} geladen; keine automatische neue Prüfung gestartet.", $"Loaded the latest test run from {latest.Run.CompletedAt:dd/MM/yyyy HH:mm:ss}; no new automatic test was started."));
        return true;
    }

    private void LoadSelectedRun()
    {
        // Ignores selection changes caused by a refresh, changes made while a test runs, and empty
        // selections.
        if (_refreshingRunSelector || _busy || _runSelector.SelectedItem is not TestRunSummary selected) return;
        LoadRun(selected.Run, announce: true);
    }

    /// <summary>
    /// Clears every row's measurements, then restores each archived server into the row whose name
    /// matches case-insensitively, adding a row for any server not yet listed.
    /// </summary>
    private void LoadRun(TestRunArchive run, bool announce)
    {
        // Clearing first ensures that rows absent from the archive show no stale measurements.
        foreach (var existing in AllRows()) existing.ClearMeasurements();

        foreach (var archived in run.Servers)
        {
            var row = AllRows().FirstOrDefault(candidate => string.Equals(candidate.Server, archived.Server, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                row = new ServerRow(archived.Server, archived.Source, archived.IsRegistry, archived.Compatibility, archived.Use, _settings.German);
                _rows.Add(row);
            }
            row.Restore(archived);
        }

        _currentArchive = run;
        // A stored CheckCount of 0 or less is shown as 1.
        _displayRunCheckCount = Math.Max(1, run.CheckCount);
        ApplyServerLimit();
        if (_regionLabel != null)
        {
            // DefaultIfEmpty(0) gives 0 attempts for an archive without servers instead of
            // throwing in Max.
            var attempts = run.Servers.Select(server => server.Samples.Count).DefaultIfEmpty(0).Max();
            _regionLabel.Text = T(
                $"Gespeicherter Lauf: {run.CompletedAt:dd.MM.yyyy HH:mm:ss} · {run.Servers.Count} Server · bis zu {attempts} Prüfungen",
                $"Saved run: {run.CompletedAt:dd/MM/yyyy HH:mm:ss} · {run.Servers.Count} servers · up to {attempts} checks");
        }
        UpdateBestServer();
        RefreshVisuals();
        if (announce)
            UpdateStatus(T($"Prüflauf vom {run.CompletedAt:dd.MM.yyyy HH:mm:ss} geladen.", $"Loaded test run from {run.CompletedAt:dd/MM/yyyy HH:mm:ss}."));
    }

    /// <summary>
    /// Builds the archive from the given rows, saves it, makes it the current run and selects it in
    /// the selector. Errors are shown in a message box and are not rethrown, so a failed save does
    /// not interrupt the caller.
    /// </summary>
    private void SaveRun(IReadOnlyCollection<ServerRow> rows, DateTime startedAt, bool cancelled, bool continuous)
    {
        try
        {
            var archive = new TestRunArchive(
                RunArchiveService.Schema,
                Guid.NewGuid().ToString("N"),
                startedAt,
                DateTime.Now,
                cancelled,
                continuous,
                continuous ? Math.Max(1, rows.Select(row => row.Attempts).DefaultIfEmpty(1).Max()) : _checkCount,
                _testPeriodSeconds,
                _region.CountryName + " (" + _region.CountryCode + ")",
                rows.Select(row => row.ToArchive()).ToArray());
            var saved = RunArchiveService.Save(archive);
            // Uses the run that Save returns rather than the local object, so the current archive
            // matches what was stored.
            _currentArchive = saved.Run;
            _displayRunCheckCount = saved.Run.CheckCount;
            RefreshRunSelector(saved.Path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(T("Der Prüflauf konnte nicht automatisch gespeichert werden.\n\n" + ex.Message, "The test run could not be saved automatically.\n\n" + ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ExportCurrentRun()
    {
        // Only a run that was loaded or saved can be exported; live measurements alone are not
        // enough.
        if (_currentArchive == null)
        {
            MessageBox.Show(T("Es ist noch kein gespeicherter Prüflauf geladen.", "No saved test run is currently loaded."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Title = T("Prüflauf exportieren", "Export test run"),
            Filter = T("Zeitserver-Prüflauf (*.timeserver-run.json)|*.timeserver-run.json", "Time-server test run (*.timeserver-run.json)|*.timeserver-run.json"),
            FileName = $"Zeitserver-Prueflauf-{_currentArchive.CompletedAt:yyyy-MM-dd-HHmmss}.timeserver-run.json"
        };
        // A cancelled dialog leaves everything unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            RunArchiveService.Export(_currentArchive, dialog.FileName);
            UpdateStatus(T("Prüflauf exportiert: " + dialog.FileName, "Test run exported: " + dialog.FileName));
        }
        catch (Exception ex)
        {
            MessageBox.Show(T("Der Prüflauf konnte nicht exportiert werden.\n\n" + ex.Message, "The test run could not be exported.\n\n" + ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ImportRun()
    {
        // The filter also accepts plain .json files; RunArchiveService.Import reads whatever file
        // is chosen, and its errors end in the message box below.
        using var dialog = new OpenFileDialog
        {
            Title = T("Prüflauf importieren", "Import test run"),
            Filter = T("Zeitserver-Prüflauf (*.timeserver-run.json;*.json)|*.timeserver-run.json;*.json", "Time-server test run (*.timeserver-run.json;*.json)|*.timeserver-run.json;*.json")
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var imported = RunArchiveService.Import(dialog.FileName);
            // The selector is refreshed first and LoadRun is called after it; the refresh flag
            // blocks the selection event, so the run is loaded only once, by the explicit call.
            // During a running test the run is only saved, so archived data never replaces live
            // measurements.
            RefreshRunSelector(imported.Path);
            if (!_busy) LoadRun(imported.Run, announce: true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(T("Der Prüflauf konnte nicht importiert werden.\n\n" + ex.Message, "The test run could not be imported.\n\n" + ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
