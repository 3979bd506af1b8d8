/*
 * Holds the main form's menu dialogs and grid-column handling. Chart export renders one bitmap and
 * either copies it to the clipboard or writes a file; for SVG the file is rebuilt from the rows
 * instead. The registry dialog lists entries and can open regedit at a chosen key by pre-setting
 * regedit's remembered key. Column visibility, the column menu and the optimal-width toggle share
 * `_savedWidths`: while it is non-null, every visibility change re-runs `OptimizeVisibleColumns`
 * after the current event. `SetBusy` gates the toolbar and keeps the `_updateRequired` lockout in
 * force, and `UpdateStatus` appends the current elevation state to each message.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;
using Microsoft.Win32;
using Timeserver.Core;

namespace Timeserver.App;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// `format` is either the localized clipboard label or an upper-case type name such as "PNG".
    /// The clipboard test compares against `T(...)`, so it matches whichever language is active.
    /// Any name other than SVG, PNG or JPG is saved as BMP.
    /// </summary>
    private void ExportChart(string format)
    {
        // Rendered before the format is known, so the SVG branch also renders a bitmap it never
        // uses. The `using` disposes it on every return path.
        using var bitmap = _overallChart.RenderBitmap(1600, 1000);
        if (format == T("In Zwischenablage kopieren", "Copy to clipboard"))
        { Clipboard.SetImage(bitmap); UpdateStatus(T("Gesamtgrafik in die Zwischenablage kopiert.", "Combined chart copied to the clipboard.")); return; }
        // Filter and default name come from the lower-cased format, e.g. "JPG" gives "*.jpg" and a
        // file name ending in today's date plus ".jpg".
        using var dialog = new SaveFileDialog
        {
            Title = T("Gesamtgrafik als " + format + " exportieren", "Export combined chart as " + format),
            Filter = T($"{format}-Grafik (*.{format.ToLowerInvariant()})|*.{format.ToLowerInvariant()}", $"{format} image (*.{format.ToLowerInvariant()})|*.{format.ToLowerInvariant()}"),
            FileName = $"Zeitserver-Gesamtgrafik-{DateTime.Now:yyyy-MM-dd}.{format.ToLowerInvariant()}"
        };
        // A cancelled dialog writes nothing and leaves the status line unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // SVG is built from `_rows` rather than the bitmap, with `ChartColors.ForIndex(index)` so
        // each series colour follows row order. `UTF8Encoding(false)` writes the text without a
        // byte-order mark.
        if (format == "SVG")
            File.WriteAllText(dialog.FileName, HtmlReportService.BuildCombinedSvg(_rows.Select((row, index) => row.ToReportData(ChartColors.ForIndex(index))).ToArray(), _settings.German), new UTF8Encoding(false));
        else bitmap.Save(dialog.FileName, format == "PNG" ? ImageFormat.Png : format == "JPG" ? ImageFormat.Jpeg : ImageFormat.Bmp);
        UpdateStatus(T("Gesamtgrafik geschrieben: " + dialog.FileName, "Combined chart written: " + dialog.FileName));
    }

    /// <summary>
    /// Opens a modal, resizable window whose grid is bound to the list `ReadRegistryEntries`
    /// returns when the dialog opens. The list is not refreshed while the dialog stays open.
    /// </summary>
    private void ShowRegistryEntries()
    {
        using var dialog = new Form
        {
            Text = T("Windows-Zeitserver – Registry-Einträge", "Windows Timeserver – Registry entries"),
            Icon = Icon,
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(950, 520),
            MinimizeBox = false
        };
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, DataSource = _configuration.ReadRegistryEntries() };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 45, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(5) };
        var close = new Button { Text = T("Schließen", "Close"), DialogResult = DialogResult.OK, AutoSize = true };
        var open = new Button { Text = T("Ausgewählten Schlüssel aufrufen", "Open selected key"), AutoSize = true };
        // The HKEY_LOCAL_MACHINE prefix is stripped because `OpenRegistryKey` adds it back.
        // Nothing happens when there is no current row or its item is not a `RegistryEntry`.
        open.Click += (_, _) => { if (grid.CurrentRow?.DataBoundItem is RegistryEntry entry) OpenRegistryKey(entry.KeyPath.Replace(@"HKEY_LOCAL_MACHINE\", "")); };
        // The panel flows right to left, so the first button added, Close, ends up rightmost.
        buttons.Controls.Add(close);
        buttons.Controls.Add(open);
        dialog.Controls.Add(grid);
        dialog.Controls.Add(buttons);
        // Making Close the accept button lets Enter dismiss the dialog.
        dialog.AcceptButton = close;
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Writes the target into regedit's `LastKey` value under HKCU, which regedit reads at startup
    /// to select that key, then launches regedit. `CreateSubKey` creates the applet key if it is
    /// absent, and `?.` skips the write if no key is returned.
    /// </summary>
    private static void OpenRegistryKey(string relativePath)
    {
        using var regedit = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit");
        regedit?.SetValue("LastKey", @"Computer\HKEY_LOCAL_MACHINE\" + relativePath, RegistryValueKind.String);
        // Starting through the shell lets Windows handle regedit's elevation request instead of
        // failing inside this process.
        Process.Start(new ProcessStartInfo("regedit.exe") { UseShellExecute = true });
    }

    /// <summary>
    /// Fixed-size modal information box with a text label, two link labels and a Close button. Each
    /// link's own text is handed to the shell; the mail link gets a `mailto:` prefix.
    /// </summary>
    private void ShowInformation()
    {
        using var dialog = new Form { Text = "Info", Icon = Icon, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ClientSize = new Size(540, 270), Font = Font };
        var text = new Label { Text = T("Windows-Zeitserver 1.9.2\n\nEinstellbare Prüfungen und Serveranzahl, Abbruchknopf, Dauerstatistik, Grafiken, zweisprachige WebView2-Berichtsvorschau, tägliche Updatekontrolle und sichere Windows-Konfiguration.\n\nAnbieter: Alnelix Rentalix · Projekt: Zensatra Software", "Windows Timeserver 1.9.2\n\nConfigurable checks and server count, cancel button, continuous statistics, charts, bilingual WebView2 report, daily update checks and safe Windows configuration.\n\nProvider: Alnelix Rentalix · Project: Zensatra Software"), AutoSize = false, Location = new Point(24, 22), Size = new Size(490, 125) };
        var email = new LinkLabel { Text = "info@timeserver-vendor.example", AutoSize = true, Location = new Point(24, 158) };
        email.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo("mailto:" + email.Text) { UseShellExecute = true });
        var website = new LinkLabel { Text = "https://www.timeserver-vendor.example/software/", AutoSize = true, Location = new Point(24, 188) };
        website.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo(website.Text) { UseShellExecute = true });
        var close = new Button { Text = T("Schließen", "Close"), DialogResult = DialogResult.OK, AutoSize = true, Location = new Point(430, 222) };
        dialog.Controls.AddRange([text, email, website, close]);
        dialog.AcceptButton = close;
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// One message box in the active language. `_checkCount` and `FormatPeriod(_testPeriodSeconds)`
    /// are interpolated when the box is opened, so the text shows the current settings.
    /// </summary>
    private void ShowHelp() => MessageBox.Show(T($"Die eingestellten {_checkCount} Abfragen starten automatisch und über den Prüfknopf; ein Rechtsklick darauf ändert die Anzahl. Sie werden etwas unregelmäßig über {FormatPeriod(_testPeriodSeconds)} verteilt. Der Abbruchknopf beendet normale und fortlaufende Prüfungen. Die Dauerprüfung sammelt bis zum manuellen Stopp weitere Messrunden.\n\nDie Überwachung läuft im Tray und speichert jede fertige Runde. Bei „Primzahl“ wird vor jeder neuen Runde eine andere Primzahl zwischen 200 und 400 Sekunden als Wartezeit gewählt. Alternativ stehen feste und zufällig variierende Abstände bereit. Wird das wieder geöffnete Fenster während der Überwachung geschlossen, verbirgt es sich erneut im Tray und die Überwachung läuft weiter. Nur „Beenden“ beendet die App vollständig.\n\nUnter Einstellungen begrenzt die maximale Serveranzahl die sichtbare Liste; ausgeblendete Server bleiben gespeichert. Optimale Breite schaltet Umbruch ein und lässt fünf Pixel Reserve. Der Statistik-Hover zeigt Messreihe und Histogramm des jeweiligen Servers; die Gesamtgrafik vergleicht alle Server.\n\nLeap Smear und Schaltsekunden: Normale NTP-Server kündigen eine Schaltsekunde über den Leap Indicator an und springen beziehungsweise wiederholen am Stichtag eine Sekunde. Google verteilt diese Sekunde dagegen als sehr kleine Zeitkorrekturen über einen längeren Zeitraum; währenddessen weicht seine Zeit absichtlich geringfügig von strengem UTC ab. Windows besitzt keine eigene Umschaltung, die gemischte Leap-Smear- und Standard-NTP-Quellen zuverlässig zusammenführt. Deshalb dürfen beide Gruppen nicht gleichzeitig ausgewählt werden. Wenn Sie Google Public NTP verwenden möchten, wählen Sie ausschließlich als Leap Smear gekennzeichnete Google-Server. Für klassische Windows-, PTB-, NIST-, Cloudflare- und Pool-Server wählen Sie ausschließlich Standard-NTP. Das bloße Prüfen oder Anzeigen ändert die Registry nicht. Erst „Erfolgreiche Auswahl übernehmen“ schreibt die gewählte, kompatible Gruppe.\n\nBeim Übernehmen wird erneut gemessen. Erst der Administratorvorgang trägt erfolgreiche Server ein, setzt die Registry-Nummer des niedrigsten Medians als Windows-Standard und bestätigt den geschriebenen Standardwert.\n\nUpdatekontrolle: Höchstens einmal pro Kalendertag wird eine kleine Versionsdatei ausschließlich per HTTPS abgerufen. Dabei wird eine zufällig erzeugte installation_id (UUID Version 4) als URL-Parameter übertragen. Sie stammt nicht aus Hardware-, Windows- oder Kontodaten und bleibt lokal in der App-Konfiguration sowie gespiegelt in HKCU gespeichert. Einstellungen, Zeitserver und Messwerte werden nicht übertragen. Eine fehlende Netzwerkverbindung startet keine Frist. Erst nach erfolgreicher Erkennung einer neueren Version beginnt eine Frist von 90 Tagen; die App zeigt die verbleibenden Tage und die Downloadseite. Danach bleiben Prüf- und Schreibfunktionen bis zum Update gesperrt. Unter Hilfe kann die Prüfung jederzeit manuell gestartet werden.", $"The configured {_checkCount} requests start automatically and from the test button; right-click it to change the count. They are spread somewhat irregularly across {FormatPeriod(_testPeriodSeconds)}. The cancel button stops standard and continuous tests. Continuous testing collects rounds until stopped.\n\nMonitoring runs in the tray and saves every completed round. With “Prime”, a different prime between 200 and 400 seconds is selected as the delay before every new round. Fixed and randomly varying intervals are also available. Closing the reopened window during monitoring hides it in the tray again and monitoring continues. Only “Exit” terminates the app completely.\n\nThe maximum server count in Settings limits the visible list; hidden servers remain saved. Optimal width enables wrapping and leaves a five-pixel reserve. A statistic hover shows that server's series and histogram; the combined chart compares all servers.\n\nLeap smear and leap seconds: conventional NTP servers announce a leap second through the Leap Indicator and insert or repeat one second at the scheduled instant. Google instead spreads that second as very small clock corrections over a longer period; its time intentionally differs slightly from strict UTC during that window. Windows has no native mode that can reliably combine leap-smear and conventional NTP sources. Never select both groups together. To use Google Public NTP, select only Google servers marked as leap smear. For conventional Windows, PTB, NIST, Cloudflare and pool servers, select standard NTP only. Merely checking or viewing servers does not change the Registry. Only “Apply successful selection” writes the selected compatible group.\n\nApplying retests the selection. Only the elevated operation adds successful servers, sets the Registry number with the lowest median as the Windows default and verifies the written default value.\n\nUpdate checking: at most once per calendar day the app retrieves a small version file over HTTPS only. A randomly generated installation_id (UUID version 4) is included as a URL parameter. It is not derived from hardware, Windows or account data and remains locally in the app configuration with a mirror in HKCU. Settings, time servers and measurements are not transmitted. A network failure never starts a deadline. Only successful detection of a newer version begins a 90-day grace period; the app shows the remaining days and download page. Afterwards, test and write functions remain blocked until the update is installed. A manual check is always available under Help."), T("Hilfe zu Windows-Zeitserver", "Windows Timeserver help"), MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// Rebuilt on every call so items match the current headers and visibility. Each item's `Tag`
    /// carries its column index.
    /// </summary>
    private void ShowColumnMenu(Control owner)
    {
        _columnMenu.Items.Clear();
        foreach (DataGridViewColumn column in _grid.Columns)
        {
            var item = new ToolStripMenuItem(column.HeaderText) { Checked = column.Visible, CheckOnClick = true, Tag = column.Index };
            // Toggling an item goes through `SetColumnVisible`, which enforces the
            // at-least-one-visible rule.
            item.CheckedChanged += (_, _) => SetColumnVisible((int)item.Tag!, item.Checked);
            _columnMenu.Items.Add(item);
        }
        _columnMenu.Items.Add(new ToolStripSeparator());
        _columnMenu.Items.Add(T("Alle Spalten", "All columns"), null, (_, _) => ShowAllColumns());
        // Opens the menu just under the owner control, at its bottom-left corner.
        _columnMenu.Show(owner, new Point(0, owner.Height));
    }

    /// <summary>
    /// Unhides every column. Widths are re-planned only in optimal-width mode.
    /// </summary>
    private void ShowAllColumns()
    {
        foreach (DataGridViewColumn column in _grid.Columns)
        {
            column.Visible = true;
        }
        if (_savedWidths is not null)
        {
            // `BeginInvoke` defers the re-plan until the current event has finished, so client
            // size and scroll-bar state already reflect the new columns.
            BeginInvoke(OptimizeVisibleColumns);
        }
    }

    private void SetColumnVisible(int index, bool visible)
    {
        // Refuses to hide the last visible column. With two visible, hiding one is allowed (count
        // 2); with one visible, the request returns without change.
        if (!visible && _grid.Columns.Cast<DataGridViewColumn>().Count(column => column.Visible) <= 1) return;
        _grid.Columns[index].Visible = visible;
        if (_savedWidths is not null)
        {
            BeginInvoke(OptimizeVisibleColumns);
        }
    }

    /// <summary>
    /// `_savedWidths` doubles as the mode flag. `null` means manual widths; non-null holds each
    /// column's width, keyed by index, captured when the mode was entered.
    /// </summary>
    private void ToggleOptimalWidths()
    {
        if (_savedWidths is null)
        {
            _savedWidths = _grid.Columns.Cast<DataGridViewColumn>().ToDictionary(column => column.Index, column => column.Width);
            OptimizeVisibleColumns();
            _widthButton.Text = "Reset";
        }
        else
        {
            foreach (DataGridViewColumn column in _grid.Columns)
            {
                // `AutoSizeMode` is set to `None` first so the restored `Width` is not overridden
                // by automatic sizing.
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                column.Width = _savedWidths[column.Index];
            }
            _savedWidths = null;
            _widthButton.Text = T("Optimale Breite", "Optimal width");
        }
    }

    /// <summary>
    /// `_optimizingWidths` guards against nested calls while widths are being assigned. A client
    /// width of zero or less means the grid has no usable size yet, so nothing is done.
    /// </summary>
    private void OptimizeVisibleColumns()
    {
        if (_optimizingWidths || _grid.ClientSize.Width <= 0) return;
        _optimizingWidths = true;
        try
        {
            // Wrapping lets long cell and header text grow rows taller instead of widening
            // columns.
            _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells;
            var visibleColumns = _grid.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).ToArray();
            if (visibleColumns.Length == 0) return;
            // The vertical scroll-bar width is subtracted only while that bar is visible.
            var scrollBarWidth = _grid.Controls.OfType<VScrollBar>().Any(bar => bar.Visible) ? SystemInformation.VerticalScrollBarWidth : 0;
            // Keeps a five-pixel reserve but never goes below the sum of minimum widths. Example:
            // client 900 with a 17-pixel scroll bar gives 878; if the minimums add up to 1000,
            // 1000 is used and the grid scrolls sideways.
            var availableWidth = Math.Max(visibleColumns.Sum(column => column.MinimumWidth), _grid.ClientSize.Width - scrollBarWidth - 5);
            // Preferred widths come from displayed cells, headers excluded, capped at 260 for
            // columns 1, 2, 4 and 5 and at 175 for the rest. For example, 320 at index 2 becomes
            // 260, while 90 at index 9 stays 90.
            var preferredWidths = visibleColumns
                .Select(column => Math.Min(column.Index is 1 or 2 or 4 or 5 ? 260 : 175, column.GetPreferredWidth(DataGridViewAutoSizeColumnMode.DisplayedCellsExceptHeader, true)))
                .ToArray();
            var minimumWidths = visibleColumns.Select(column => column.MinimumWidth).ToArray();
            // All three arrays are parallel to `visibleColumns`, in column-index order, and are
            // passed to `ColumnWidthPlanner.Fit` together with the available width.
            var centered = visibleColumns.Select(column => column.Index is 1 or 2 or 4 or 5).ToArray();
            var widths = ColumnWidthPlanner.Fit(preferredWidths, minimumWidths, centered, availableWidth);
            for (var i = 0; i < visibleColumns.Length; i++)
            {
                // Automatic sizing is switched off per column so the planned width sticks.
                visibleColumns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                visibleColumns[i].Width = widths[i];
            }
            // Rows are re-measured after the widths change, because wrapped text changes their
            // height.
            _grid.AutoResizeRows(DataGridViewAutoSizeRowsMode.DisplayedCells);
        }
        finally
        {
            // Clears the guard even after the early return for zero visible columns or an
            // exception.
            _optimizingWidths = false;
        }
    }

    /// <summary>
    /// The tray icon is hidden before it is disposed so it leaves the notification area, and menus,
    /// tooltip and web preview are released with the form.
    /// </summary>
    private void MainForm_FormClosed(object? sender, FormClosedEventArgs e) { _trayIcon.Visible = false; _trayIcon.Dispose(); _trayMenu.Dispose(); _graphToolTip.Dispose(); _columnMenu.Dispose(); _webPreview.Dispose(); }
    /// <summary>
    /// Escape cancels only while busy. With Ctrl: 1, 2 or 3 select a tab, B toggles widths, D
    /// toggles continuous checking, and Shift+A shows all columns. `SuppressKeyPress` is set before
    /// the await, because the key event has finished by the time it resumes. Unmatched keys return
    /// without suppressing.
    /// </summary>
    private async void MainForm_KeyDown(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape && _busy) { CancelActiveTest(); e.SuppressKeyPress = true; return; } if (!e.Control) return; if (e.KeyCode is Keys.D1 or Keys.NumPad1) _views.SelectedIndex = 0; else if (e.KeyCode is Keys.D2 or Keys.NumPad2) _views.SelectedIndex = 1; else if (e.KeyCode is Keys.D3 or Keys.NumPad3) _views.SelectedIndex = 2; else if (e.KeyCode == Keys.B) ToggleOptimalWidths(); else if (e.KeyCode == Keys.D) { e.SuppressKeyPress = true; await ToggleContinuousCheckAsync(); } else if (e.Shift && e.KeyCode == Keys.A) ShowAllColumns(); else return; e.SuppressKeyPress = true; }

    /// <summary>
    /// `EndEdit` commits a pending cell edit first so sort keys read current values. Each column
    /// remembers its own direction: the first click sorts ascending, the next descending. Columns 5
    /// and 7 both sort on `Successful`; any index above 11 sorts on `ServerTime`.
    /// </summary>
    private void SortRows(int columnIndex)
    {
        _grid.EndEdit();
        var ascending = !_sortAscending.TryGetValue(columnIndex, out var current) || !current;
        _sortAscending[columnIndex] = ascending;
        Func<ServerRow, object?> keySelector = columnIndex switch
        {
            0 => row => row.Use,
            1 => row => row.Server,
            2 => row => row.Source,
            3 => row => row.Registry,
            4 => row => row.Compatibility,
            5 => row => row.Successful,
            6 => row => row.Attempts,
            7 => row => row.Successful,
            8 => row => row.Statistics.Minimum,
            9 => row => row.Statistics.Median,
            10 => row => row.Statistics.Mean,
            11 => row => row.Statistics.Maximum,
            _ => row => row.ServerTime
        };
        // Keys are compared as objects by the default comparer, so null keys sort first when
        // ascending. `OrderBy` is stable, so rows with equal keys keep their current order.
        var sorted = ascending ? _rows.OrderBy(keySelector).ToArray() : _rows.OrderByDescending(keySelector).ToArray();
        // Suspending notifications avoids a grid refresh for every `Clear`/`Add`; `ResetBindings`
        // then raises a single reset.
        _rows.RaiseListChangedEvents = false;
        _rows.Clear();
        foreach (var row in sorted) _rows.Add(row);
        _rows.RaiseListChangedEvents = true;
        _rows.ResetBindings();
        // Clears every glyph so only the sorted column shows a direction.
        foreach (DataGridViewColumn column in _grid.Columns) column.HeaderCell.SortGlyphDirection = SortOrder.None;
        _grid.Columns[columnIndex].HeaderCell.SortGlyphDirection = ascending ? SortOrder.Ascending : SortOrder.Descending;
    }

    /// <summary>
    /// Busy disables the whole toolbar. On leaving busy while `_updateRequired` is set, the test
    /// and write controls stay disabled, but the width, columns, scale and run-selector controls
    /// come back.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        foreach (var control in new Control[] { _checkButton, _continuousButton, _monitorButton, _selectButton, _widthButton, _columnsButton, _addButton, _applyButton, _scaleButton, _customServer, _runSelector })
        {
            control.Enabled = !busy;
        }
        if (!busy && _updateRequired)
        {
            foreach (var protectedControl in new Control[] { _checkButton, _continuousButton, _monitorButton, _selectButton, _addButton, _applyButton, _customServer })
            {
                protectedControl.Enabled = false;
            }
        }
        // Cancel is enabled only while busy, and its caption is restored each time.
        _cancelButton.Enabled = busy;
        _cancelButton.Text = T("Abbrechen", "Cancel");
    }

    /// <summary>
    /// Row 4 of `_root` holds the progress bar: height 30 shows it, 0 collapses it. The null check
    /// covers calls made before the layout exists.
    /// </summary>
    private void ShowProgress()
    {
        if (_root is null) return;
        _progress.Visible = true;
        _root.RowStyles[4].Height = 30;
    }

    private void HideProgress()
    {
        if (_root is null) return;
        _progress.Visible = false;
        _root.RowStyles[4].Height = 0;
    }

    /// <summary>
    /// Elevation is checked on every call, and its state is appended after a separator to each
    /// status message.
    /// </summary>
    private void UpdateStatus(string message)
    {
        var admin = WindowsTimeConfiguration.IsAdministrator() ? T("Administratorrechte aktiv", "Administrator rights active") : T("Übernahme fordert Administratorrechte an", "Applying requests administrator rights");
        _status.Text = message + "  ·  " + admin;
    }
}
