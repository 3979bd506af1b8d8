/*
 * Drives the main window's user actions: a timed monitoring loop that probes the chosen servers in
 * rounds, choosing and applying the best servers to Windows, adding custom hosts, refreshing the
 * chart and HTML preview, hover graphs and export. ToggleMonitorAsync stores its cancellation
 * source and row set in form fields, and SaveMonitorSnapshot and UpdateBestServer read those
 * fields to tell a monitor run from a one-off check. Most actions end by calling UpdateBestServer
 * and RefreshVisuals, which rebuild the suggestion label, chart and preview from _rows. Colours
 * come from each row's index, so the chart, the report and the tooltips give a server the same
 * colour.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Timeserver.Core;
using Microsoft.Web.WebView2.Core;
namespace Timeserver.App;
internal sealed partial class MainForm : Form {
	/// <summary>
	/// Works as a toggle: a second call while a run is active only cancels it, and the finally
	/// block then does the cleanup.
	/// </summary>
	private async Task ToggleMonitorAsync() {
		if (_monitorCancellation != null) { _monitorCancellation.Cancel(); return; }
		if (_busy) return;
		// Commits any pending checkbox edit in the grid so that each row's Use value is current
		// before the rows are filtered.
		_grid.EndEdit();
		var rows = _rows.Where(row => row.Use).ToArray();
		if (rows.Length == 0) {
			MessageBox.Show(T("Wählen Sie mindestens einen Zeitserver für die Überwachung aus.", "Select at least one time server to monitor."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		if (rows.Any(row => row.IsGoogle) && rows.Any(row => !row.IsGoogle)) {
			MessageBox.Show(T("Leap-Smear- und normale NTP-Server dürfen auch bei der Überwachung nicht gemischt werden.", "Leap-smear and conventional NTP servers must not be mixed during monitoring."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		// The local copy keeps the token this loop uses, because the finally block clears the
		// field.
		_monitorCancellation = new CancellationTokenSource();
		var cancellation = _monitorCancellation;
		_monitorRows = rows;
		_monitorStarted = DateTime.Now;
		_lastMonitorDelaySeconds = 0;
		foreach (var row in rows) row.BeginMeasurements();
		// Clearing the stored run count makes UpdateBestServer fall back to _checkCount, and a
		// non-null _monitorCancellation switches it to the fixed three-sample threshold.
		_displayRunCheckCount = null;
		_currentArchive = null;
		SetBusy(true);
		HideProgress();
		UpdateTrayTexts();
		MinimizeToTray();
		var completedNaturally = false;
		try {
			for (var attempt = 1; attempt <= _settings.MonitorMaxChecks; attempt++) {
				// One synchronised measurement round: all servers start together.
				cancellation.Token.ThrowIfCancellationRequested();
				// Task.WhenAll returns results in the order of its input, so probes[i] belongs to
				// rows[i] in the loop below.
				var probes = await Task.WhenAll(rows.Select(row => _ntpClient.ProbeAsync(row.Server, TimeSpan.FromSeconds(3), cancellation.Token)));
				for (var i = 0; i < rows.Length; i++) rows[i].AddMeasurement(probes[i], attempt);
				foreach (var row in rows) row.CompleteMeasurements();
				// The snapshot is written after every round, so an interrupted run still leaves
				// its data so far in the active-monitor archive.
				SaveMonitorSnapshot(false);
				_grid.Refresh();
				UpdateMeasurementCaption(attempt, true);
				UpdateBestServer();
				RefreshVisuals();
				_trayIcon.Text = T($"Zeitserver: {attempt}/{_settings.MonitorMaxChecks}", $"Timeservers: {attempt}/{_settings.MonitorMaxChecks}");
				// There is no wait after the final round. The previous delay is passed back in, so
				// MonitorIntervalMath can derive the next interval from it.
				if (attempt < _settings.MonitorMaxChecks) {
					_lastMonitorDelaySeconds = MonitorIntervalMath.NextSeconds(_settings.MonitorIntervalMode, _settings.MonitorIntervalSeconds, _lastMonitorDelaySeconds);
					_trayIcon.Text = T($"Zeitserver: {attempt}/{_settings.MonitorMaxChecks} · {_lastMonitorDelaySeconds} s", $"Timeservers: {attempt}/{_settings.MonitorMaxChecks} · {_lastMonitorDelaySeconds} s");
					UpdateStatus(T($"Überwachung: Runde {attempt}; nächste Prüfung in {_lastMonitorDelaySeconds} Sekunden.", $"Monitoring: round {attempt}; next check in {_lastMonitorDelaySeconds} seconds."));
					await Task.Delay(TimeSpan.FromSeconds(_lastMonitorDelaySeconds), cancellation.Token);
				}
			}
			completedNaturally = true;
		} catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
		} finally {
			// Resetting _monitorRows to empty also makes any later SaveMonitorSnapshot call return
			// at once.
			foreach (var row in rows) row.CompleteMeasurements();
			_monitorRows = [];
			_lastMonitorDelaySeconds = 0;
			_monitorCancellation.Dispose();
			_monitorCancellation = null;
			// The form may have been closed during an await, so the UI and archive steps run only
			// while it still exists. SaveRun receives true as its third argument when the loop
			// ended early.
			if (!IsDisposed && !Disposing) {
				SaveRun(rows, _monitorStarted, !completedNaturally, true);
				RunArchiveService.FinishActiveMonitor();
				SetBusy(false);
				UpdateTrayTexts();
				UpdateMeasurementCaption(rows.Select(row => row.Attempts).DefaultIfEmpty(0).Max(), true);
				UpdateBestServer();
				RefreshVisuals();
				UpdateStatus(T($"Überwachung ausgewertet: {rows.Length} Server, bis zu {rows.Select(row => row.Attempts).DefaultIfEmpty(0).Max()} Prüfungen je Server.", $"Monitoring evaluated: {rows.Length} servers, up to {rows.Select(row => row.Attempts).DefaultIfEmpty(0).Max()} checks per server."));
			}
		}
	}
	/// <summary>
	/// Saving is best effort: every exception is swallowed so that a failed write cannot stop the
	/// monitoring loop. The recorded check count is the highest Attempts of any row, and never
	/// below 1.
	/// </summary>
	private void SaveMonitorSnapshot(bool cancelled) {
		if (_monitorRows.Length == 0) return;
		try {
			RunArchiveService.SaveActiveMonitor(new TestRunArchive(RunArchiveService.Schema, "active-monitor", _monitorStarted, DateTime.Now, cancelled, true, Math.Max(1, _monitorRows.Select(row => row.Attempts).DefaultIfEmpty(1).Max()), _settings.MonitorIntervalSeconds, _region.CountryName + " (" + _region.CountryCode + ")", _monitorRows.Select(row => row.ToArchive()).ToArray()));
		} catch {}
	}
	/// <summary>
	/// Cancels whichever of the three run modes is active; the null checks skip modes that are not
	/// running. The button is disabled at once so that it cannot be clicked again while
	/// cancellation is still in progress.
	/// </summary>
	private void CancelActiveTest() {
		_cancelButton.Enabled = false;
		_cancelButton.Text = T("Wird abgebrochen …", "Cancelling …");
		_checkCancellation?.Cancel();
		_continuousCancellation?.Cancel();
		_monitorCancellation?.Cancel();
	}
	private void UpdateMeasurementCaption(int attempts, bool continuous) {
		if (_regionLabel == null) return;
		// When AllRows holds more servers than the grid shows, the caption reads for example "12
		// of 40 servers"; when the counts match it gives only the count.
		var availableServers = AllRows().Count();
		var serverSummary = availableServers == _rows.Count
			? $"{_rows.Count} Server"
			: $"{_rows.Count} von {availableServers} Servern";
		var englishServerSummary = availableServers == _rows.Count
			? $"{_rows.Count} servers"
			: $"{_rows.Count} of {availableServers} servers";
		_regionLabel.Text = continuous
			? T($"Windows-Region: {_region.CountryName} ({_region.CountryCode}) · {serverSummary} · Dauerprüfung: {FormatCheckCount(attempts)} je Server", $"Windows region: {_region.CountryName} ({_region.CountryCode}) · {englishServerSummary} · continuous test: {attempts} checks per server")
			: T($"Windows-Region: {_region.CountryName} ({_region.CountryCode}) · {serverSummary} · {attempts} von {_checkCount} Prüfungen je Server · Zeitraum {FormatPeriod(_testPeriodSeconds)}", $"Windows region: {_region.CountryName} ({_region.CountryCode}) · {englishServerSummary} · {attempts} of {_checkCount} checks per server · period {FormatPeriod(_testPeriodSeconds)}");
	}
	private static string FormatCheckCount(int attempts) => attempts == 1 ? "1 Prüfung" : $"{attempts} Prüfungen";
	private void UpdateBestServer() {
		if (_bestLabel == null) return;
		// A stored run's check count takes precedence over the current setting. For a single check
		// the threshold is 80% rounded up: 10 checks need 8 answers, and 7 checks need ceil(5.6) =
		// 6.
		var displayedRunCount = _displayRunCheckCount ?? _checkCount;
		var minimumSamples = _continuousCancellation == null && _monitorCancellation == null
			? Math.Max(1, (int)Math.Ceiling(displayedRunCount * 0.8))
			: 3; // continuous mode has no fixed total known in advance
		var selected = _rows.Where(row => row.Use).ToArray();
		// Google rows are left out whenever any standard server is selected. With nothing
		// selected, every row may be chosen.
		var preferStandard = selected.Any(row => !row.IsGoogle);
		// Ranking is by lowest median, then by the higher success ratio (Successful/Attempts, with
		// the divisor at least 1), then by the lower mean.
		var best = _rows.Where(row => row.Successful >= minimumSamples && row.Statistics.Median != null && (!preferStandard || !row.IsGoogle))
			.OrderBy(row => row.Statistics.Median)
			.ThenByDescending(row => (double)row.Successful / Math.Max(1, row.Attempts))
			.ThenBy(row => row.Statistics.Mean)
			.FirstOrDefault();
		_bestLabel.Text = best == null
			? T("Bester Zeitserver: wird nach ausreichenden Antworten ermittelt", "Best time server: determined after sufficient responses")
			: T($"Vorschlag: {best.Server} · niedrigster Median {best.Statistics.Median:0.0} ms aus {best.Attempts} Prüfungen", $"Suggestion: {best.Server} · lowest median {best.Statistics.Median:0.0} ms from {best.Attempts} checks");
	}
	/// <summary>
	/// Selects the rows that are eligible for the current check count. If any standard server is
	/// eligible, Google rows are dropped, so the result is either all standard or all Google and is
	/// never mixed.
	/// </summary>
	private void SelectReliable() {
		var standardEligible = _rows.Any(row => row.IsEligibleFor(_checkCount) && !row.IsGoogle);
		foreach (var row in _rows) row.Use = row.IsEligibleFor(_checkCount) && (!standardEligible || !row.IsGoogle);
		_grid.Refresh();
		UpdateStatus(T($"{_rows.Count(row => row.Use)} zuverlässige, miteinander kompatible Server ausgewählt.", $"{_rows.Count(row => row.Use)} reliable, mutually compatible servers selected."));
	}
	private async Task ApplySelectedAsync() {
		_grid.EndEdit();
		var selected = _rows.Where(row => row.Use).ToArray();
		if (selected.Length == 0) {
			MessageBox.Show(T("Bitte wählen Sie mindestens einen Server aus.", "Please select at least one server."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		if (selected.Any(row => row.IsGoogle) && selected.Any(row => !row.IsGoogle)) {
			MessageBox.Show(T("Google Public NTP verwendet Leap Smear und darf nicht mit Standard-NTP-Servern gemischt werden. Bitte wählen Sie entweder ausschließlich Google-Server oder ausschließlich Standard-NTP-Server.", "Google Public NTP uses leap smear and must not be mixed with standard NTP servers. Select either Google servers only or standard NTP servers only."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		// The selected servers are measured again first, and the method stops when that check
		// returns false.
		if (!await CheckRowsAsync(selected)) return;
		var eligible = selected.Where(row => row.IsEligibleFor(_checkCount)).ToArray();
		// Duplicate host names that differ only in letter case become a single address.
		var addresses = eligible.Select(row => row.Server).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		if (addresses.Length == 0) {
			var requiredSamples = Math.Max(1, (int)Math.Ceiling(_checkCount * 0.8));
			MessageBox.Show(T($"Keiner der ausgewählten Server erreichte mindestens {requiredSamples} von {_checkCount} Antworten. Windows wurde nicht geändert.", $"None of the selected servers reached at least {requiredSamples} of {_checkCount} responses. Windows was not changed."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		// Without administrator rights, the request is serialised to JSON and Base64-encoded. This
		// gives one argument with no spaces or quotes, and the app is relaunched with the "runas"
		// verb. This process then returns without changing anything.
		if (!WindowsTimeConfiguration.IsAdministrator()) {
			try {
				var prefer = eligible.OrderBy(row => row.Statistics.Median).ThenBy(row => row.Statistics.Mean).First().Server;
				var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Program.ApplyRequest(addresses, prefer, _settings.German))));
				Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--apply " + encoded) { UseShellExecute = true, Verb = "runas" });
				UpdateStatus(T("Die Übernahme läuft im Windows-Administratorvorgang.", "Applying changes in the elevated Windows process."));
			} catch (Win32Exception exception) when (exception.NativeErrorCode == 1223) {
				UpdateStatus(T("Die Administratorabfrage wurde abgebrochen; Windows blieb unverändert.", "The administrator prompt was cancelled; Windows remains unchanged."));
			}
			return;
		}
		// Prefer the best reliable measurement while preserving round-robin fallback.
		var preferred = eligible.OrderBy(row => row.Statistics.Median).ThenBy(row => row.Statistics.Mean).First().Server;
		var result = await _configuration.ApplyAsync(addresses, preferred, _settings.German);
		MessageBox.Show(string.IsNullOrWhiteSpace(result.Details) ? result.Summary : result.Summary + "\n\n" + result.Details, Text, MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
		UpdateStatus(result.Summary);
	}
	private void AddCustomServer() {
		// ExtractHosts normalises the entered text; a null result means no usable host was found
		// in it.
		var host = HostNormalizer.ExtractHosts([_customServer.Text]).SingleOrDefault();
		if (host == null) { MessageBox.Show(T("Bitte geben Sie einen gültigen Hostnamen oder eine IP-Adresse ein.", "Enter a valid host name or IP address."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
		if (AllRows().Any(row => string.Equals(row.Server, host, StringComparison.OrdinalIgnoreCase))) { UpdateStatus(T($"{host} ist bereits in der Liste.", $"{host} is already in the list.")); return; }
		var row = new ServerRow(host, "Manuell hinzugefügt", false, RegionalServerCatalog.StandardNtp, true, _settings.German);
		_rows.Add(row);
		// The host is persisted in the settings, which are de-duplicated case-insensitively and
		// saved. The new row is then checked in the background without waiting for it.
		_settings.CustomServers.Add(host);
		_settings.CustomServers = _settings.CustomServers.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		_settings.Save();
		_customServer.Clear();
		_ = CheckRowsAsync([row]);
	}
	private void RefreshVisuals() {
		// Rows with no values are left out of the chart, but the report below includes every row.
		// Both use the row's position in _rows for its colour.
		var series = _rows.Select((row, index) => row.ToChartSeries(ChartColors.ForIndex(index))).Where(item => item.Values.Count > 0).ToArray();
		_overallChart.SetSeries(series);
		var reportData = _rows.Select((row, index) => row.ToReportData(ChartColors.ForIndex(index))).ToArray();
		var html = HtmlReportService.Build(reportData, T($"Windows-Region: {_region.CountryName} ({_region.CountryCode})", $"Windows region: {_region.CountryName} ({_region.CountryCode})"), _settings.German);
		_ = RefreshWebPreviewAsync(html);
	}
	private async Task RefreshWebPreviewAsync(string html) {
		try {
			// One WebView2 environment is created on first use, with its data folder under the
			// app's data directory, and is reused on every later refresh.
			_webEnvironment ??= await CoreWebView2Environment.CreateAsync(null, Path.Combine(StorageLayout.DataDirectory, "WebView2"));
			await _webPreview.EnsureCoreWebView2Async(_webEnvironment);
			// The form or control may have been disposed during the awaits, so the method stops
			// before touching CoreWebView2.
			if (_webPreview.CoreWebView2 == null || _webPreview.IsDisposed) return;
			_webPreview.CoreWebView2.Settings.AreDevToolsEnabled = false;
			_webPreview.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
			_webPreview.NavigateToString(html);
		} catch (Exception exception) {
			// Any failure is shown only in the status bar, and not at all while the form is
			// closing.
			if (!IsDisposed && !Disposing) UpdateStatus(T("Webseitenansicht nicht verfügbar: " + exception.Message, "Website view unavailable: " + exception.Message));
		}
	}
	private void ShowGraphHover(int rowIndex, int columnIndex) {
		// Only columns 8 to 11 have graphs; the selector below maps them to minimum, median, mean
		// and maximum.
		if (columnIndex < 8 || columnIndex > 11) return;
		// A negative row index means a column header, as passed in by the grid's MouseMove hit
		// test. The last hovered cell is cached so that the tooltip is not rebuilt on every mouse
		// move.
		if (rowIndex < 0) {
			if (_hoverColumn == columnIndex) return;
			_hoverColumn = columnIndex; _hoverRow = -1;
			Func<ServerRow, double?> selector = columnIndex switch { 8 => row => row.Statistics.Minimum, 9 => row => row.Statistics.Median, 10 => row => row.Statistics.Mean, _ => row => row.Statistics.Maximum };
			// Rows with no value are sorted last by using double.MaxValue in place of null.
			var values = _rows.Select((row, index) => new SummaryChartItem(row.Server, selector(row), ChartColors.ForIndex(index))).OrderBy(item => item.Value ?? double.MaxValue).ToArray();
			_graphToolTip.ShowSummary(_grid, new Point(Math.Max(8, (_grid.Width - 780) / 2), Math.Max(8, Math.Min(_grid.Height - 700, _grid.ColumnHeadersHeight + 3))), values, _grid.Columns[columnIndex].HeaderText);
			return;
		}
		if (_hoverRow == rowIndex && _hoverColumn == columnIndex) return;
		// Rows that are not bound ServerRow items, or that have no samples, show no tooltip.
		if (_grid.Rows[rowIndex].DataBoundItem is not ServerRow row || row.Samples.Count == 0) return;
		_hoverRow = rowIndex; _hoverColumn = columnIndex;
		var color = ChartColors.ForIndex(_rows.IndexOf(row));
		var rect = _grid.GetCellDisplayRectangle(columnIndex, rowIndex, false);
		// The tooltip position is clamped to lie at least 8 pixels inside the grid and never past
		// its size minus a fixed margin.
		_graphToolTip.ShowSeries(_grid, new Point(Math.Max(8, Math.Min(_grid.Width - 570, rect.Left)), Math.Max(8, Math.Min(_grid.Height - 310, rect.Bottom + 4))), row.ToChartSeries(color));
	}
	private void Export(string format) {
		// Any format label that contains "(HTML)" is saved as an HTML report, and its extension is
		// the lower-cased format. Every other label is passed to ExportService unchanged.
		var saveFormat = format.Contains("(HTML)", StringComparison.OrdinalIgnoreCase) ? "HTML" : format;
		using var dialog = new SaveFileDialog { Title = T("Zeitserver als " + format + " exportieren", "Export time servers as " + format), Filter = saveFormat == "HTML" ? T("Webseite (*.html)|*.html", "Website (*.html)|*.html") : ExportService.FilterFor(saveFormat, _settings.German), FileName = $"Zeitserver-{DateTime.Now:yyyy-MM-dd}.{saveFormat.ToLowerInvariant()}" };
		if (dialog.ShowDialog(this) != DialogResult.OK) return;
		try {
			// The HTML report is written as UTF-8 without a byte-order mark. Write errors are
			// shown in a message box rather than thrown.
			if (saveFormat == "HTML") { var reportData = _rows.Select((row, index) => row.ToReportData(ChartColors.ForIndex(index))).ToArray(); File.WriteAllText(dialog.FileName, HtmlReportService.Build(reportData, T($"Windows-Region: {_region.CountryName} ({_region.CountryCode})", $"Windows region: {_region.CountryName} ({_region.CountryCode})"), _settings.German), new UTF8Encoding(false)); } else ExportService.Write(dialog.FileName, saveFormat, _rows.Select(row => row.Export()).ToArray(), _settings.German);
			UpdateStatus(T("Export geschrieben: " + dialog.FileName, "Export written: " + dialog.FileName));
		} catch (Exception exception) { MessageBox.Show(T("Der Export konnte nicht geschrieben werden.\n\n" + exception.Message, "The export could not be written.\n\n" + exception.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
	} }
