/*
 * Localizes the main window and hosts its settings dialogs. ApplyLanguage passes German and
 * English text pairs to T for every caption, tooltip, column header and tab, then replaces the
 * menu strip and refreshes captions, tray texts and visuals. Each dialog is built in code as a
 * modal form; only an OK result writes its values to _settings. Save is then called, and the
 * affected captions or server limit are updated. Shared state is _settings, _checkCount,
 * _testPeriodSeconds, _busy and _rows. Menu and dialog builders read the current state again each
 * time they open, so their check marks and defaults reflect it.
 */
using Timeserver.Core;
namespace Timeserver.App;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Relabels everything from current state, not only language. ShowMonitorSettingsDialog calls
    /// it again after saving so the monitor tooltip picks up the new interval description and check
    /// limit.
    /// </summary>
    private void ApplyLanguage()
    {
        Text = T("Windows-Zeitserver", "Windows Timeserver");
        if (_titleLabel is not null) _titleLabel.Text = Text;
        if (_subtitleLabel is not null) _subtitleLabel.Text = T("Messungen · Statistik · Vergleich · sichere Windows-Konfiguration", "Measurements · statistics · comparison · safe Windows configuration");
        if (_noteLabel is not null) _noteLabel.Text = T("Statistik aus erfolgreichen NTP-Antworten; die Dauerprüfung sammelt Messungen bis zum manuellen Stopp.", "Statistics use successful NTP responses; the continuous test collects measurements until you stop it.");
        _checkButton.Text = T($"Alle {_checkCount}-mal prüfen", $"Check all {_checkCount} times");
        // A non-null cancellation source means a continuous run is active, so the button offers to
        // stop it instead of starting one.
        _continuousButton.Text = _continuousCancellation is null ? T("Dauerprüfung starten", "Start continuous test") : T("Dauerprüfung stoppen", "Stop continuous test");
        _monitorButton.Text = T("Zeitserver überwachen", "Monitor time servers");
        _cancelButton.Text = T("Abbrechen", "Cancel");
        _selectButton.Text = T("Zuverlässige auswählen", "Select reliable");
        // A non-null _savedWidths means optimal widths are applied, so the button offers to
        // restore them; "Reset" is the same in both languages.
        _widthButton.Text = _savedWidths is null ? T("Optimale Breite", "Optimal width") : "Reset";
        _applyButton.Text = T("Erfolgreiche Auswahl übernehmen", "Apply successful selection");
        _columnsButton.Text = T("Spalten", "Columns");
        _addButton.Text = T("Hinzufügen", "Add");
        // The caption names the mode a click would switch to, so a logarithmic chart shows
        // "Linear".
        _scaleButton.Text = _overallChart.Logarithmic ? "Linear" : T("Logarithmisch", "Logarithmic");
        _overallChart.German = _settings.German;
        _graphToolTip.German = _settings.German;
        _overallChart.ChartTitle = T("Alle Zeitserver-Abfragen", "All time-server requests");
        _toolTip.SetToolTip(_checkButton, T($"Startet für jeden Server {_checkCount} NTP-Abfragen, etwas unregelmäßig verteilt über {FormatPeriod(_testPeriodSeconds)}. Rechtsklick ändert die Anzahl.", $"Starts {_checkCount} NTP requests per server, spread somewhat irregularly across {FormatPeriod(_testPeriodSeconds)}. Right-click changes the count."));
        _toolTip.SetToolTip(_continuousButton, T("Sammelt fortlaufend Messungen und wertet alle seit dem Start aus.", "Continuously collects measurements and evaluates all data since starting."));
        _toolTip.SetToolTip(_monitorButton, T($"Überwacht ausgewählte Server mit dem Abstand „{MonitorIntervalDescription()}“ bis zu {_settings.MonitorMaxChecks} Prüfungen je Server und wechselt ins Tray. Rechtsklick öffnet die Einstellungen.", $"Monitors selected servers using “{MonitorIntervalDescription()}” for up to {_settings.MonitorMaxChecks} checks per server and moves to the tray. Right-click opens settings."));
        _toolTip.SetToolTip(_cancelButton, T("Bricht den laufenden normalen Test oder Dauertest ab.", "Cancels the running standard or continuous test."));
        _toolTip.SetToolTip(_selectButton, T("Wählt nur Server mit ausreichend vielen erfolgreichen Antworten aus.", "Selects only servers with enough successful responses."));
        _toolTip.SetToolTip(_widthButton, T("Bricht Texte um und verteilt die sichtbaren Spalten mit fünf Pixel Reserve.", "Wraps text and distributes visible columns with a five-pixel reserve."));
        _toolTip.SetToolTip(_applyButton, T("Prüft die Auswahl erneut, trägt erfolgreiche Server ein und setzt den niedrigsten Median als Windows-Standard.", "Retests the selection, adds successful servers and sets the lowest median as the Windows default."));
        _toolTip.SetToolTip(_columnsButton, T("Blendet Tabellenspalten ein oder aus.", "Shows or hides table columns."));
        _toolTip.SetToolTip(_addButton, T("Fügt einen eigenen Zeitserver zur Prüfung hinzu.", "Adds a custom time server for testing."));
        _toolTip.SetToolTip(_scaleButton, T("Wechselt zwischen linearer und logarithmischer Darstellung.", "Switches between linear and logarithmic display."));
        _toolTip.SetToolTip(_runSelector, T("Gespeicherten Prüflauf auswählen und vollständig wieder laden.", "Select and fully reload a saved test run."));
        _customServer.PlaceholderText = T("Z. B. ptbtime1.ptb.de", "For example time.nist.gov");
        // Tabs are addressed by position: 0 is the table, 1 the combined chart and 2 the website.
        // Reordering the tab pages requires changing these indices.
        _views.TabPages[0].Text = T("Tabelle", "Table");
        _views.TabPages[1].Text = T("Gesamtgrafik", "Combined chart");
        _views.TabPages[2].Text = T("Webseite", "Website");

        // Headers are assigned by column index, so this array must follow the grid's column order
        // exactly. The loop runs over all 13 entries, so the grid needs at least 13 columns.
        string[] columns = _settings.German
            ? ["Nutzen", "Zeitserver", "Herkunft", "Registry", "Kompatibilität", "Prüfstatus", "Prüfungen", "Antworten", "Minimum", "Median", "Mittelwert", "Maximum", "Serverzeit (lokal)"]
            : ["Use", "Time server", "Source", "Registry", "Compatibility", "Test status", "Checks", "Responses", "Minimum", "Median", "Mean", "Maximum", "Server time (local)"];
        for (int i = 0; i < columns.Length; i++) _grid.Columns[i].HeaderText = columns[i];

        // Parallel to the header array: entry i is the tooltip for column i, in the same 13-column
        // order.
        string[] tips = _settings.German
            ? ["Für die Windows-Konfiguration ausgewählt; das Kästchen im Tabellenkopf wählt alle Server aus oder ab.", "DNS-Name oder IP-Adresse des NTP-Servers.", "Registry, Anbieter oder geografischer Server-Pool.", "Zeigt, ob der Server aus der Windows-Registry stammt.", "Standard-NTP oder Leap-Smear-Hinweis; unterschiedliche Verfahren nicht mischen.", "Erfolgreiche Antworten aus den aktuellen NTP-Abfragen.", "Anzahl aller seit Beginn dieses Prüflaufs ausgeführten Abfragen.", "Anzahl der erfolgreichen Antworten im aktuellen Prüflauf.", "Kleinste erfolgreiche Antwortzeit in Millisekunden.", "Median der erfolgreichen Antwortzeiten in Millisekunden.", "Arithmetischer Mittelwert der erfolgreichen Antwortzeiten in Millisekunden.", "Größte erfolgreiche Antwortzeit in Millisekunden.", "Zuletzt gemeldete Serverzeit, in lokale Windows-Zeit umgerechnet."]
            : ["Selected for Windows configuration; the check box in the table header selects or deselects all servers.", "DNS name or IP address of the NTP server.", "Registry, provider or geographic server pool.", "Whether the server came from the Windows Registry.", "Standard NTP or leap-smear notice; do not mix different methods.", "Successful responses from the current NTP requests.", "Total requests performed since this test run started.", "Successful responses in the current test run.", "Smallest successful response time in milliseconds.", "Median successful response time in milliseconds.", "Arithmetic mean successful response time in milliseconds.", "Largest successful response time in milliseconds.", "Most recently reported server time converted to local Windows time."];
        for (int i = 0; i < tips.Length; i++) _grid.Columns[i].ToolTipText = tips[i];
        // Each row re-localizes its own cell texts; the grid-level loops above only touch headers
        // and tooltips.
        foreach (var row in _rows) row.SetLanguage(_settings.German);

        // Menu texts are set when BuildMenu creates the strip, so a language change replaces the
        // whole strip. This happens only when a main menu already exists. The old strip is removed
        // and disposed first so two strips are never docked at once.
        if (MainMenuStrip is not null)
        {
            var oldMenu = MainMenuStrip;
            Controls.Remove(oldMenu);
            oldMenu.Dispose();
            var menu = BuildMenu();
            Controls.Add(menu);
            MainMenuStrip = menu;
            // Docking runs from the back of the z-order to the front, so SendToBack keeps the new
            // strip docked first, above the filled layout; at the front it would be docked after
            // the fill and cover its top.
            menu.SendToBack();
        }
        UpdateTrayTexts();
        // Uses the highest attempt count across rows, or _checkCount when there are no rows. For
        // example, rows with 3 and 7 attempts give 7, and an empty table with a count of 10 gives
        // 10. The flag is true only while a continuous run holds a cancellation source.
        UpdateMeasurementCaption(_rows.Select(row => row.Attempts).DefaultIfEmpty(_checkCount).Max(), _continuousCancellation is not null);
        UpdateBestServer();
        RefreshVisuals();
    }

    /// <summary>
    /// Opens a popup of preset counts just below the owner control. The entry equal to the current
    /// count is checked, and "Other number" falls through to the numeric dialog.
    /// </summary>
    private void ShowCheckCountMenu(Control owner)
    {
        var menu = new ContextMenuStrip();
        foreach (int value in new[] { 1, 3, 5, 10, 20, 50, 100 })
        {
            var item = new ToolStripMenuItem(T($"{value} Prüfungen", $"{value} checks")) { Checked = value == _checkCount, Tag = value };
            // The count is read back from the item's Tag, which was set to the preset value in the
            // loop above.
            item.Click += (_, _) => SetCheckCount((int)item.Tag!);
            menu.Items.Add(item);
        }
        menu.Items.Add(new ToolStripSeparator());
        // The dialog is posted with BeginInvoke so the modal form opens after the context menu has
        // finished handling the click and closed.
        menu.Items.Add(T("Andere Anzahl …", "Other number …"), null, (_, _) => BeginInvoke(ShowCheckCountDialog));
        // Disposal is posted instead of done inside Closed, so the strip is not torn down while it
        // is still raising its own events.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        // The point is relative to the owner, so (0, Height) places the menu at the owner's
        // bottom-left corner.
        menu.Show(owner, new Point(0, owner.Height));
    }

    /// <summary>
    /// Modal input for a count outside the presets. The spinner is bounded to 1–100 000, matching
    /// the clamp in SetCheckCount, and starts at the current count. Cancel or closing the window
    /// leaves everything unchanged.
    /// </summary>
    private void ShowCheckCountDialog()
    {
        using Form dialog = new()
        {
            Text = T("Anzahl der Prüfungen", "Number of checks"), Icon = Icon, StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(380, 145), MaximizeBox = false,
            MinimizeBox = false, Font = Font
        };
        Label label = new() { Text = T("NTP-Abfragen je Zeitserver:", "NTP requests per time server:"), AutoSize = true, Location = new Point(18, 20) };
        NumericUpDown count = new() { Minimum = 1, Maximum = 100_000, Value = _checkCount, Location = new Point(22, 52), Width = 120 };
        Button ok = new() { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(198, 98), Width = 75 };
        Button cancel = new() { Text = T("Abbrechen", "Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(282, 98), Width = 80 };
        dialog.Controls.AddRange([label, count, ok, cancel]); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        // The decimal spinner value is cast to int; its 100 000 maximum fits without loss.
        if (dialog.ShowDialog(this) == DialogResult.OK) SetCheckCount((int)count.Value);
    }

    /// <summary>
    /// Single entry point for both the preset menu and the dialog. It clamps to 1–100 000 and
    /// persists at once. It updates only the check button caption and the measurement caption, not
    /// the full language pass.
    /// </summary>
    private void SetCheckCount(int count)
    {
        _checkCount = Math.Clamp(count, 1, 100_000);
        _settings.CheckCount = _checkCount;
        _settings.Save();
        _checkButton.Text = T($"Alle {_checkCount}-mal prüfen", $"Check all {_checkCount} times");
        // Unlike ApplyLanguage, this falls back to 0 when there are no rows and always passes
        // false for the continuous-run flag.
        UpdateMeasurementCaption(_rows.Select(r => r.Attempts).DefaultIfEmpty(0).Max(), false);
        UpdateStatus(T($"Künftige Prüfläufe verwenden {_checkCount} Abfragen je Server.", $"Future test runs use {_checkCount} requests per server."));
    }

    /// <summary>
    /// Sets the span over which a test run's requests are spread. The bounds 1–604 800 seconds
    /// cover up to seven days. Only OK saves; the spinner bounds make any clamping unnecessary
    /// before storing.
    /// </summary>
    private void ShowTestPeriodDialog()
    {
        using var dialog = new Form
        {
            Text = T("Zeitraum der Prüfungen", "Test period"), Icon = Icon, StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(430, 175), MaximizeBox = false,
            MinimizeBox = false, Font = Font
        };
        var label = new Label { Text = T("Gesamter Zeitraum in Sekunden (1 bis 604800):", "Total period in seconds (1 to 604800):"), AutoSize = true, Location = new Point(18, 20) };
        var period = new NumericUpDown { Minimum = 1, Maximum = 604_800, Value = _testPeriodSeconds, Location = new Point(22, 50), Width = 140 };
        var note = new Label { Text = T("Die Abfragen werden etwas unregelmäßig über diesen Zeitraum verteilt.", "Requests are spread somewhat irregularly across this period."), AutoSize = true, ForeColor = Color.DimGray, Location = new Point(18, 84) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(246, 128), Width = 75 };
        var cancel = new Button { Text = T("Abbrechen", "Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(330, 128), Width = 80 };
        dialog.Controls.AddRange([label, period, note, ok, cancel]); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _testPeriodSeconds = (int)period.Value;
        _settings.TestPeriodSeconds = _testPeriodSeconds;
        _settings.Save();
        // Recomputes the caption from the largest attempt count, or 0 with no rows, so it reflects
        // the new period at once.
        UpdateMeasurementCaption(_rows.Select(row => row.Attempts).DefaultIfEmpty(0).Max(), false);
        UpdateStatus(T("Künftige Prüfläufe verteilen sich über " + FormatPeriod(_testPeriodSeconds) + ".", "Future test runs are spread across " + FormatPeriod(_testPeriodSeconds) + "."));
    }

    /// <summary>
    /// Formats a second count as m:ss below one hour and as h:mm:ss from one hour up.
    /// </summary>
    private static string FormatPeriod(int seconds)
    {
        TimeSpan value = TimeSpan.FromSeconds(seconds);
        // TotalHours is used so hours do not wrap into days. 90 gives "1:30", 3600 gives
        // "1:00:00", and 90061 gives "25:01:01". Below an hour, 59 gives "0:59" because the minute
        // field has no padding.
        return seconds >= 3600 ? $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}" : value.ToString(@"m\:ss");
    }

    /// <summary>
    /// Sets how many servers the table shows, from 1 to 500. The value is saved before
    /// ApplyServerLimit runs, so that method sees the new limit in _settings.
    /// </summary>
    private void ShowMaxServerCountDialog()
    {
        using var dialog = new Form
        {
            Text = T("Maximale Anzahl der Zeitserver", "Maximum number of time servers"), Icon = Icon,
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            ClientSize = new Size(430, 165), MaximizeBox = false, MinimizeBox = false, Font = Font
        };
        var label = new Label { Text = T("Höchstens angezeigte Zeitserver (1 bis 500):", "Maximum displayed time servers (1 to 500):"), AutoSize = true, Location = new Point(18, 20) };
        var maximum = new NumericUpDown { Minimum = 1, Maximum = 500, Value = _settings.MaxServerCount, Location = new Point(22, 50), Width = 120 };
        var note = new Label { Text = T("Ausgeblendete Server bleiben gespeichert und erscheinen beim Erhöhen wieder.", "Hidden servers remain saved and reappear when the limit is increased."), AutoSize = true, ForeColor = Color.DimGray, Location = new Point(18, 82) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(246, 118), Width = 75 };
        var cancel = new Button { Text = T("Abbrechen", "Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(330, 118), Width = 80 };
        dialog.Controls.AddRange([label, maximum, note, ok, cancel]); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _settings.MaxServerCount = (int)maximum.Value;
        _settings.Save();
        ApplyServerLimit();
        UpdateStatus(T($"Es werden höchstens {_settings.MaxServerCount} Zeitserver angezeigt; ausgeblendete Server bleiben gespeichert.", $"Up to {_settings.MaxServerCount} time servers are displayed; hidden servers remain saved."));
    }

    /// <summary>
    /// Edits the monitor interval mode, base interval and per-server check limit. It refuses to
    /// open while a test is running.
    /// </summary>
    private void ShowMonitorSettingsDialog()
    {
        if (RejectMenuActionWhileBusy()) return;
        using var dialog = new Form
        {
            Text = T("Zeitserver-Überwachung", "Time-server monitoring"), Icon = Icon,
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            ClientSize = new Size(560, 330), MaximizeBox = false, MinimizeBox = false, Font = Font
        };
        var modeLabel = new Label { Text = T("Art des Abstands:", "Interval method:"), AutoSize = true, Location = new Point(18, 20) };
        var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(22, 46), Width = 270 };
        mode.Items.AddRange([T("Primzahl", "Prime"), T("Fester Abstand", "Fixed interval"), T("Zufällig ±10 %", "Random ±10%"), T("Zufällig ±25 %", "Random ±25%"), T("Zufällig 200–400 Sekunden", "Random 200–400 seconds")]);
        // The combo box index and MonitorIntervalMode are cast into each other here and when
        // saving. The item order (Prime, Fixed, ±10 %, ±25 %, 200–400 s) must therefore match the
        // enum's numeric values.
        mode.SelectedIndex = (int)_settings.MonitorIntervalMode;
        var intervalLabel = new Label { Text = T("Basisintervall in Sekunden:", "Base interval in seconds:"), AutoSize = true, Location = new Point(18, 88) };
        var interval = new NumericUpDown { Minimum = 1, Maximum = 604_800, Value = _settings.MonitorIntervalSeconds, Location = new Point(22, 114), Width = 140 };
        // MaximumSize lets the autosized note wrap within 370 pixels instead of growing past the
        // dialog edge.
        var intervalNote = new Label { AutoSize = true, MaximumSize = new Size(370, 45), ForeColor = Color.DimGray, Location = new Point(180, 112) };
        // Prime and random 200–400 seconds choose their own intervals, so the base
        // interval is disabled for them; the same check runs again below to set the initial state.
        mode.SelectedIndexChanged += (_, _) => { interval.Enabled = mode.SelectedIndex != (int)MonitorIntervalMode.Prime && mode.SelectedIndex != (int)MonitorIntervalMode.RandomTwoToFourHundredSeconds; intervalNote.Text = interval.Enabled ? "" : T("Das Basisintervall wird bei dieser Methode nicht verwendet.", "The base interval is not used with this method."); };
        interval.Enabled = mode.SelectedIndex != (int)MonitorIntervalMode.Prime && mode.SelectedIndex != (int)MonitorIntervalMode.RandomTwoToFourHundredSeconds; intervalNote.Text = interval.Enabled ? "" : T("Das Basisintervall wird bei dieser Methode nicht verwendet.", "The base interval is not used with this method.");
        var maxLabel = new Label { Text = T("Höchste Anzahl der Prüfungen je Server:", "Maximum checks per server:"), AutoSize = true, Location = new Point(18, 172) };
        var maxChecks = new NumericUpDown { Minimum = 1, Maximum = 1_000_000, Value = _settings.MonitorMaxChecks, Location = new Point(22, 198), Width = 140, ThousandsSeparator = true };
        var note = new Label { Text = T("Jede fertige Runde wird absturzsicher gespeichert.", "Every completed round is saved for crash recovery."), AutoSize = true, ForeColor = Color.DimGray, Location = new Point(18, 240) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(366, 280), Width = 80 };
        var cancel = new Button { Text = T("Abbrechen", "Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(454, 280), Width = 88 };
        dialog.Controls.AddRange([modeLabel, mode, intervalLabel, interval, intervalNote, maxLabel, maxChecks, note, ok, cancel]);
        dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The base interval is saved even when it is disabled for the chosen mode, so it is kept
        // for a later switch back to Fixed or a percentage mode.
        _settings.MonitorIntervalMode = (MonitorIntervalMode)mode.SelectedIndex;
        _settings.MonitorIntervalSeconds = (int)interval.Value;
        _settings.MonitorMaxChecks = (int)maxChecks.Value;
        _settings.Save();
        // Calling ApplyLanguage refreshes the monitor button tooltip, which embeds the interval
        // description and check limit. It also rebuilds the menu.
        ApplyLanguage();
        UpdateStatus(T($"Überwachung: {MonitorIntervalDescription()}, höchstens {_settings.MonitorMaxChecks} Prüfungen je Server.", $"Monitoring: {MonitorIntervalDescription()}, up to {_settings.MonitorMaxChecks} checks per server."));
    }

    /// <summary>
    /// Guard for menu actions: it returns false when idle so the caller proceeds. While busy it
    /// reports the refusal both in the status line and in a blocking message box, then returns true
    /// so the caller stops.
    /// </summary>
    private bool RejectMenuActionWhileBusy()
    {
        if (!_busy) return false;
        string message = T("Diese Menüaktion ist während eines laufenden Tests nicht verfügbar. Beenden Sie den Test zuerst mit Abbrechen oder über das Tray-Menü.", "This menu action is unavailable while a test is running. Stop the test first with Cancel or from the tray menu.");
        UpdateStatus(message);
        MessageBox.Show(message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    /// <summary>
    /// Text for tooltips and status. Prime and the 200–400 second mode ignore
    /// MonitorIntervalSeconds. The discard arm covers RandomTwoToFourHundredSeconds and any other
    /// value.
    /// </summary>
    private string MonitorIntervalDescription() => _settings.MonitorIntervalMode switch
    {
        MonitorIntervalMode.Prime => T("wechselnde Primzahl 200–400 Sekunden", "changing prime from 200–400 seconds"),
        MonitorIntervalMode.Fixed => T($"fest alle {_settings.MonitorIntervalSeconds} Sekunden", $"fixed every {_settings.MonitorIntervalSeconds} seconds"),
        MonitorIntervalMode.RandomTenPercent => T($"zufällig ±10 % um {_settings.MonitorIntervalSeconds} Sekunden", $"random ±10% around {_settings.MonitorIntervalSeconds} seconds"),
        MonitorIntervalMode.RandomTwentyFivePercent => T($"zufällig ±25 % um {_settings.MonitorIntervalSeconds} Sekunden", $"random ±25% around {_settings.MonitorIntervalSeconds} seconds"),
        _ => T("zufällig 200–400 Sekunden", "randomly 200–400 seconds")
    };

    /// <summary>
    /// Rebuilds the View menu's items from scratch on each call, so check marks match the current
    /// tab, column visibility and wrap mode. Clearing first prevents duplicate entries when the
    /// menu is opened again.
    /// </summary>
    private void PopulateViewMenu(ToolStripMenuItem view)
    {
        view.DropDownItems.Clear();
        for (int i = 0; i < _views.TabPages.Count; i++)
        {
            // A for-loop variable is shared across iterations. Without this copy, every click
            // handler would see the final value, the tab count, and select an invalid page.
            int pageIndex = i;
            var page = new ToolStripMenuItem(_views.TabPages[i].Text) { Checked = _views.SelectedIndex == i };
            page.Click += (_, _) => _views.SelectedIndex = pageIndex;
            view.DropDownItems.Add(page);
        }
        view.DropDownItems.Add(new ToolStripSeparator());
        var columns = new ToolStripMenuItem(T("Spalten ein-/ausblenden", "Show/hide columns"));
        foreach (DataGridViewColumn column in _grid.Columns)
        {
            // Tag stores the column's grid index, and the header text doubles as the menu label,
            // so these items follow the current language.
            var item = new ToolStripMenuItem(column.HeaderText) { Checked = column.Visible, CheckOnClick = true, Tag = column.Index };
            // CheckOnClick flips Checked before CheckedChanged fires, so the handler passes the
            // new visibility to SetColumnVisible.
            item.CheckedChanged += (_, _) => SetColumnVisible((int)item.Tag!, item.Checked);
            columns.DropDownItems.Add(item);
        }
        view.DropDownItems.Add(columns);
        // The label is copied from _widthButton, so it reads "Optimal width" or "Reset" according
        // to whether widths are currently applied.
        view.DropDownItems.Add(_widthButton.Text, null, (_, _) => ToggleOptimalWidths());
        var wrap = new ToolStripMenuItem(T("Zeilenumbruch", "Word wrap")) { Checked = _grid.DefaultCellStyle.WrapMode == DataGridViewTriState.True, CheckOnClick = true };
        // Changing the wrap mode alone does not resize rows, so all rows are re-fitted to their
        // cell contents after each toggle.
        wrap.CheckedChanged += (_, _) => { _grid.DefaultCellStyle.WrapMode = wrap.Checked ? DataGridViewTriState.True : DataGridViewTriState.False; _grid.AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCells); };
        view.DropDownItems.Add(wrap);
    }
}
