/*
 * Builds the server grid of the main window and runs the two kinds of latency measurement that
 * fill it. ConfigureGrid binds the grid to _rows and wires its events, including a hand-painted
 * tri-state "select all" check box in the first column header. LoadServerRows fills _rows from
 * three sources and drops repeated hosts. CheckRowsAsync runs a fixed number of timed rounds, and
 * ToggleContinuousCheckAsync probes every five seconds until stopped. Both feed ProbeAsync results
 * into each ServerRow and refuse to start while _busy is set. After a run, ApplyServerLimit ranks
 * visible and suppressed rows together and keeps only the configured maximum in _rows.
 */
using System.Windows.Forms.VisualStyles;
using Timeserver.Core;

namespace Timeserver.App;

/// <summary>Main window for checking Windows NTP servers, analysing latency and applying a mutually consistent set.</summary>
internal sealed partial class MainForm : Form
{
    private void ConfigureGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToOrderColumns = true;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = true;
        _grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
        _grid.BackgroundColor = Color.White;
        _grid.BorderStyle = BorderStyle.FixedSingle;
        // AutoGenerateColumns is false, so only the columns added below appear, each bound to a
        // ServerRow property through its DataPropertyName.
        _grid.DataSource = _rows;
        _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;

        // The order of these calls fixes the column indices used later: 0 is Use, 4 is
        // Compatibility, 5 is Status, 6 to 11 are Attempts through Maximum, and 12 is ServerTime.
        AddColumn(new DataGridViewCheckBoxColumn(), nameof(ServerRow.Use), "Nutzen", 74,
            "Für die Windows-Konfiguration ausgewählt; das Kästchen im Tabellenkopf wählt alle Server aus oder ab.");
        AddColumn(new DataGridViewTextBoxColumn(), nameof(ServerRow.Server), "Zeitserver", 180,
            "DNS-Name oder IP-Adresse des NTP-Servers.");
        AddColumn(new DataGridViewTextBoxColumn(), nameof(ServerRow.Source), "Herkunft", 200,
            "Registry, Anbieter oder geografischer Server-Pool.");
        AddColumn(new DataGridViewTextBoxColumn(), nameof(ServerRow.Registry), "Registry", 70,
            "Zeigt, ob der Server aus der Windows-Registry stammt.");
        AddColumn(new DataGridViewTextBoxColumn(), nameof(ServerRow.Compatibility), "Kompatibilität", 175,
            "Standard-NTP oder Leap-Smear-Hinweis; unterschiedliche Verfahren nicht mischen.");
        AddColumn(new DataGridViewTextBoxColumn(), nameof(ServerRow.Status), "Prüfstatus", 155,
            "Erfolgreiche Antworten aus zehn NTP-Abfragen.");
        AddColumn(new DataGridViewTextBoxColumn(), nameof(ServerRow.Attempts), "Prüfungen", 78,
            "Anzahl aller seit Beginn dieses Prüflaufs ausgeführten Abfragen.");
        AddColumn(new DataGridViewTextBoxColumn(), nameof(ServerRow.Successful), "Antworten", 78,
            "Anzahl der erfolgreichen Antworten im aktuellen Prüflauf.");
        AddColumn(new DataGridViewTextBoxColumn(), nameof(ServerRow.Minimum), "Minimum", 82,
            "Kleinste erfolgreiche Antwortzeit in Millisekunden.");
        AddColumn(new DataGridViewTextBoxColumn(), nameof(ServerRow.Median), "Median", 82,
            "Median der erfolgreichen Antwortzeiten in Millisekunden.");
        AddColumn(new DataGridViewTextBoxColumn(), nameof(ServerRow.Mean), "Mittelwert", 88,
            "Arithmetischer Mittelwert der erfolgreichen Antwortzeiten in Millisekunden.");
        AddColumn(new DataGridViewTextBoxColumn(), nameof(ServerRow.Maximum), "Maximum", 82,
            "Größte erfolgreiche Antwortzeit in Millisekunden.");
        AddColumn(new DataGridViewTextBoxColumn(), nameof(ServerRow.ServerTime), "Serverzeit (lokal)", 145,
            "Zuletzt gemeldete Serverzeit, in lokale Windows-Zeit umgerechnet.");
        foreach (DataGridViewColumn column in _grid.Columns)
        {
            // Only the check-box column at index 0 can be edited; every measurement column is
            // display-only.
            column.ReadOnly = column.Index != 0;
            column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
            // Programmatic sort mode stops the grid from sorting by itself; the header click
            // handler below calls SortRows for every column except the check box.
            column.SortMode = DataGridViewColumnSortMode.Programmatic;
        }
        // Indices 6 to 11 cover Attempts, Successful, Minimum, Median, Mean and Maximum;
        // ServerTime at 12 keeps the default alignment.
        for (var numericColumn = 6; numericColumn <= 11; numericColumn++)
        {
            _grid.Columns[numericColumn].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        // One bold font is created here and reused on every formatting event, rather than a new
        // one for each cell.
        var statusFont = new Font(_grid.Font, FontStyle.Bold);
        _grid.CellFormatting += (_, e) =>
        {
            // Only data cells of the status column are styled; header cells have a negative
            // RowIndex.
            if (e.RowIndex < 0 || e.ColumnIndex != 5 || _grid.Rows[e.RowIndex].DataBoundItem is not ServerRow row)
            {
                return;
            }
            // Green when the row is eligible for the current _checkCount, amber when it has at
            // least one success but is not eligible, red when it has no successful answer.
            e.CellStyle!.ForeColor = row.IsEligibleFor(_checkCount) ? Color.FromArgb(22, 125, 81)
                : row.Successful > 0 ? Color.FromArgb(190, 120, 0)
                : Color.FromArgb(183, 53, 53);
            e.CellStyle.Font = statusFont;
        };
        // The 20-pixel left padding leaves room for the glyph that PaintSelectAllHeader draws 5
        // pixels from the left edge.
        _grid.Columns[0].HeaderCell.Style.Padding = new Padding(20, 0, 0, 0);
        _grid.CellPainting += PaintSelectAllHeader;
        // A click on the first header toggles every row instead of sorting, which matches the
        // tooltip of that column.
        _grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.ColumnIndex == 0)
            {
                ToggleAllServers();
            }
            else
            {
                SortRows(e.ColumnIndex);
            }
        };
        // A check-box cell otherwise stays in edit mode until focus leaves it; committing at once
        // writes Use to the row on the click itself and raises CellValueChanged.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell?.ColumnIndex == 0)
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        _grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == 0)
            {
                // Row index -1 is the header, so the tri-state glyph is repainted after every
                // single tick.
                _grid.InvalidateCell(0, -1);
            }
        };
        _grid.CellToolTipTextNeeded += (_, e) =>
        {
            // The leap-smear tooltip appears only on the compatibility cell of rows whose IsGoogle
            // is true.
            if (e.RowIndex >= 0 && e.ColumnIndex == 4 && _grid.Rows[e.RowIndex].DataBoundItem is ServerRow row && row.IsGoogle)
            {
                e.ToolTipText = LeapSmearExplanation(_settings.German);
            }
        };
        _grid.CellMouseEnter += (_, e) => ShowGraphHover(e.RowIndex, e.ColumnIndex);
        // -1 marks "no hovered cell", so a later hover on the same cell is treated as new.
        _grid.CellMouseLeave += (_, _) =>
        {
            _hoverRow = -1;
            _hoverColumn = -1;
            _graphToolTip.Hide(_grid);
        };
        _grid.ClientSizeChanged += (_, _) =>
        {
            // Nothing happens until _savedWidths is set, and the call is skipped while
            // _optimizingWidths is true. BeginInvoke runs the width pass after the current resize
            // handling returns rather than inside it.
            if (_savedWidths is not null && !_optimizingWidths && _grid.IsHandleCreated)
            {
                BeginInvoke(OptimizeVisibleColumns);
            }
        };
    }

    private void PaintSelectAllHeader(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Only the header cell of the check-box column is painted by hand; every other cell keeps
        // the default painting.
        if (e.RowIndex != -1 || e.ColumnIndex != 0)
        {
            return;
        }
        // The default header background and text are painted first, and the glyph is drawn on top
        // of them.
        e.Paint(e.CellBounds, DataGridViewPaintParts.All);
        var selected = _rows.Count(row => row.Use);
        // With 5 rows, 0 ticked gives Unchecked, 5 gives Checked and 3 gives Mixed. An empty list
        // gives Unchecked, because the zero test comes before the equality test.
        var state = selected == 0 ? CheckBoxState.UncheckedNormal
            : selected == _rows.Count ? CheckBoxState.CheckedNormal
            : CheckBoxState.MixedNormal;
        var graphics = e.Graphics;
        if (graphics is null)
        {
            return;
        }
        var glyphSize = CheckBoxRenderer.GetGlyphSize(graphics, state);
        // The glyph is centred vertically; Math.Max pins it to the top edge when the header is
        // shorter than the glyph.
        var x = e.CellBounds.Left + 5; var y = e.CellBounds.Top + Math.Max(0, (e.CellBounds.Height - glyphSize.Height) / 2);
        CheckBoxRenderer.DrawCheckBox(graphics, new Point(x, y), state);
        // Handled stops the grid from painting the cell again over the drawn glyph.
        e.Handled = true;
    }

    private void ToggleAllServers()
    {
        // Ending the edit first commits a pending tick, so the Any test below sees the current
        // values.
        _grid.EndEdit();
        // If any row is unticked, every row is ticked; only when all are already ticked are they
        // all cleared. A mixed state therefore becomes "all selected".
        var shouldSelect = _rows.Any(row => !row.Use);
        foreach (var row in _rows)
        {
            row.Use = shouldSelect;
        }
        // Refresh repaints both the check-box cells and the hand-drawn header glyph.
        _grid.Refresh();
        UpdateStatus(shouldSelect
            ? T($"Alle {_rows.Count} Zeitserver ausgewählt.", $"All {_rows.Count} time servers selected.")
            : T("Alle Zeitserver abgewählt.", "All time servers deselected."));
    }

    private void AddColumn(DataGridViewColumn column, string property, string header, int width, string tooltip)
    {
        column.DataPropertyName = property;
        column.HeaderText = header;
        column.Width = width;
        // Check-box columns keep at least 28 pixels and text columns at least 20, so the user
        // cannot shrink a column to nothing.
        column.MinimumWidth = column is DataGridViewCheckBoxColumn ? 28 : 20;
        column.ToolTipText = tooltip;
        column.Resizable = DataGridViewTriState.True;
        _grid.Columns.Add(column);
    }

    /// <summary>
    /// The text is chosen by the language flag and is used only as the tooltip for Google rows in
    /// the compatibility column.
    /// </summary>
    private static string LeapSmearExplanation(bool german) => german
        ? "Leap Smear (verteilte Schaltsekunde)\n\nWenn eine Schaltsekunde nötig ist, fügt ein normaler NTP-Server sie zu einem festen Zeitpunkt als zusätzlichen Zeitschritt ein. Ein Leap-Smear-Dienst wie Google verteilt dieselbe Korrektur dagegen sehr fein über einen längeren Zeitraum vor und nach diesem Zeitpunkt. Die angezeigte Zeit läuft dadurch ohne abrupten Sprung weiter, weicht während des Smear-Zeitraums aber absichtlich geringfügig von normaler UTC ab.\n\nWichtig für Windows: Leap-Smear-Server dürfen nicht mit gewöhnlichen NTP-Servern gemischt werden. Beide Gruppen liefern während einer Schaltsekunde leicht unterschiedliche Zeitwerte; Windows könnte dann zwischen ihnen wechseln oder einen korrekten Server als Ausreißer bewerten. Wählen Sie deshalb entweder ausschließlich Google-Leap-Smear-Server oder ausschließlich normale NTP-Server.\n\nDie Auswahl verändert die Registry erst, wenn Sie ausdrücklich auf „Erfolgreiche Auswahl übernehmen“ klicken."
        : "Leap smear (distributed leap second)\n\nWhen a leap second is required, a conventional NTP server inserts it at a defined instant as an additional time step. A leap-smear service such as Google instead spreads the same correction into many tiny adjustments over a longer period before and after that instant. Time therefore continues without an abrupt jump, but intentionally differs slightly from conventional UTC during the smear period.\n\nImportant for Windows: do not mix leap-smear servers with conventional NTP servers. During a leap-second event the two groups provide slightly different times; Windows could switch between them or treat a correct server as an outlier. Select either Google leap-smear servers only or conventional NTP servers only.\n\nThe selection does not change the Registry until you explicitly click “Apply successful selection”.";

    private void LoadServerRows()
    {
        // Registry entries come first, then regional suggestions, then custom hosts. Because the
        // set ignores case and keeps the first entry, a host listed both in the registry and in
        // the catalog keeps its registry source and configured flag.
        var knownHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var definitions = _configuration.ReadConfiguredServers()
            .Concat(RegionalServerCatalog.GetSuggestions(_region))
            .Concat(_settings.CustomServers.Select(host => new TimeServerDefinition(host, "Manuell hinzugefügt", false, true, RegionalServerCatalog.StandardNtp, false)));
        foreach (var definition in definitions)
        {
            if (!knownHosts.Add(definition.Host))
            {
                continue;
            }
            // Any host ending in ".google.com", such as "time1.google.com", is marked as leap
            // smear whatever compatibility its definition carries.
            var compatibility = definition.Host.EndsWith(".google.com", StringComparison.OrdinalIgnoreCase)
                ? RegionalServerCatalog.LeapSmear : definition.Compatibility;
            // Registry servers start selected, and so does any other definition marked
            // DefaultSelected.
            _rows.Add(new ServerRow(definition.Host, definition.Source,
                definition.IsConfigured, compatibility, definition.IsConfigured || definition.DefaultSelected, _settings.German));
        }
        // The measurement caption starts at zero checks with continuous mode off.
        UpdateMeasurementCaption(0, false);
    }

    /// <summary>
    /// Visible and suppressed rows combined; Distinct keeps a row that appears in both lists only
    /// once.
    /// </summary>
    private IEnumerable<ServerRow> AllRows() => _rows.Concat(_suppressedRows).Distinct();

    private void ApplyServerLimit()
    {
        var all = AllRows().ToArray();
        // Rows with a median come before rows without one, then lower median first, then higher
        // success ratio, then lower mean, then host name. Math.Max makes zero attempts a ratio of
        // 0/1 rather than a division by zero. For example, two rows with a 12 ms median and 9 of
        // 10 versus 10 of 10 answers rank the 10-of-10 row first.
        var keep = all.OrderBy(row => row.Statistics.Median is null ? 1 : 0)
            .ThenBy(row => row.Statistics.Median ?? double.MaxValue)
            .ThenByDescending(row => row.Successful / (double)Math.Max(1, row.Attempts))
            .ThenBy(row => row.Statistics.Mean ?? double.MaxValue)
            .ThenBy(row => row.Server, StringComparer.OrdinalIgnoreCase)
            .Take(_settings.MaxServerCount).ToHashSet();

        // Change events stay off while the list is rebuilt, so the grid does not redraw on each
        // Add; ResetBindings then refreshes it once.
        _rows.RaiseListChangedEvents = false;
        _rows.Clear();
        // Rows are added in their previous order from all, not in ranked order, so the ranking
        // decides only which rows stay and the grid order is unchanged.
        foreach (var row in all.Where(keep.Contains))
        {
            _rows.Add(row);
        }
        _rows.RaiseListChangedEvents = true;
        _rows.ResetBindings();

        _suppressedRows.Clear();
        // Rows cut by the limit are kept in _suppressedRows, where a later call with new
        // statistics or a higher limit can bring them back.
        _suppressedRows.AddRange(all.Where(row => !keep.Contains(row)));
        // DefaultIfEmpty(0) stops Max from throwing when no rows remain visible.
        UpdateMeasurementCaption(_rows.Select(row => row.Attempts).DefaultIfEmpty(0).Max(), _continuousCancellation is not null);
        UpdateBestServer();
        RefreshVisuals();
    }

    /// <summary>
    /// Returns true only when every round has finished. It returns false when busy, when given no
    /// rows, or when cancelled; any other exception propagates after the finally block.
    /// </summary>
    private async Task<bool> CheckRowsAsync(IReadOnlyCollection<ServerRow> rows)
    {
        if (_busy || rows.Count == 0)
        {
            return false;
        }
        _checkCancellation = new CancellationTokenSource();
        // The field lets other code cancel the run, while the loop and the catch filter use this
        // local reference.
        var cancellation = _checkCancellation;
        SetBusy(true);
        ShowProgress();
        var list = rows.ToArray();
        foreach (var row in list)
        {
            row.BeginMeasurements();
        }
        _displayRunCheckCount = null;
        _currentArchive = null;
        var startedAt = DateTime.Now;
        // The schedule holds one offset from startedAt for each attempt, spread over
        // _testPeriodSeconds, so the rounds follow fixed times rather than fixed gaps.
        var schedule = TestScheduleMath.CreateIrregularOffsets(_checkCount, TimeSpan.FromSeconds(_testPeriodSeconds));
        var completed = 0;
        var total = list.Length * _checkCount;
        var finished = false;
        var plannedFinish = startedAt.AddSeconds(_testPeriodSeconds);
        _progress.UpdateProgress(T($"{_checkCount} NTP-Abfragen je Server starten",
            $"Starting {_checkCount} NTP requests per server"), 0,
            T($"ETA {TimeSpan.FromSeconds(_testPeriodSeconds):hh\\:mm\\:ss} · Ende {plannedFinish:HH:mm:ss}",
              $"ETA {TimeSpan.FromSeconds(_testPeriodSeconds):hh\\:mm\\:ss} · finish {plannedFinish:HH:mm:ss}"));
        UpdateStatus(T($"Prüfe {list.Length} Server jeweils {_checkCount}-mal in {FormatPeriod(_testPeriodSeconds)} …",
            $"Checking {list.Length} servers {_checkCount} times across {FormatPeriod(_testPeriodSeconds)} …"));
        try
        {
            for (var attempt = 1; attempt <= _checkCount; attempt++)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // When a round is already behind its planned time, wait is negative and the round
                // starts at once.
                var wait = startedAt + schedule[attempt - 1] - DateTime.Now;
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, cancellation.Token);
                }
                // Exactly one attempt per server in each test round, all servers queried in parallel.
                var results = await Task.WhenAll(list.Select(row => _ntpClient.ProbeAsync(row.Server, TimeSpan.FromSeconds(3), cancellation.Token)));
                for (var index = 0; index < list.Length; index++)
                {
                    // Task.WhenAll returns results in the order of its input, so results[index]
                    // belongs to list[index]; the attempt number labels the round.
                    list[index].AddMeasurement(results[index], attempt);
                }
                completed += list.Length;
                _grid.Refresh();
                UpdateMeasurementCaption(attempt, false);
                UpdateBestServer();
                // With 4 servers and 10 checks, total is 40; after round 3, completed is 12 and
                // the bar shows 30%.
                var percent = (int)Math.Round(completed * 100d / total);
                // The final round reports zero time left, and a planned finish already passed is
                // clamped to zero instead of shown as negative.
                var remainingTime = attempt == _checkCount ? TimeSpan.Zero : plannedFinish - DateTime.Now;
                if (remainingTime < TimeSpan.Zero) { remainingTime = TimeSpan.Zero; }
                var eta = completed == total ? T("ETA 00:00:00 · Ende jetzt", "ETA 00:00:00 · finish now")
                    : $"ETA {remainingTime:hh\\:mm\\:ss} · {T("Ende", "finish")} {(DateTime.Now + remainingTime):HH:mm:ss}";
                _progress.UpdateProgress(T($"Messrunde {attempt} von {_checkCount}", $"Test round {attempt} of {_checkCount}"), percent, eta);
            }
            foreach (var row in list)
            {
                row.CompleteMeasurements();
            }
            SaveRun(list, startedAt, false, false);
            var eligibleCount = list.Count(row => row.IsEligibleFor(_checkCount));
            // 80% of the check count, rounded up: 10 checks need 8 answers, 3 checks need 3, and a
            // count of 0 still needs 1.
            var minimumCount = Math.Max(1, (int)Math.Ceiling(_checkCount * 0.8));
            UpdateStatus(T($"Messung abgeschlossen: {eligibleCount} von {list.Length} Servern mit mindestens {minimumCount} von {_checkCount} Antworten zuverlässig.",
                $"Test completed: {eligibleCount} of {list.Length} servers reliable with at least {minimumCount} of {_checkCount} responses."));
            UpdateMeasurementCaption(_checkCount, false);
            UpdateBestServer();
            RefreshVisuals();
            finished = true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            foreach (var row in list)
            {
                row.CompleteMeasurements();
            }
            SaveRun(list, startedAt, true, false);
            UpdateStatus(T($"Prüfung nach {list.Select(row => row.Attempts).DefaultIfEmpty(0).Max()} Messrunden abgebrochen.",
                $"Test cancelled after {list.Select(row => row.Attempts).DefaultIfEmpty(0).Max()} test rounds."));
            RefreshVisuals();
        }
        finally
        {
            // Every exit path disposes and clears the source, and then applies the server limit to
            // the new statistics.
            _checkCancellation.Dispose();
            _checkCancellation = null;
            SetBusy(false);
            HideProgress();
            ApplyServerLimit();
        }
        return finished;
    }

    /// <summary>Starts the continuous check, or cancels the one that is running.</summary>
    private async Task ToggleContinuousCheckAsync()
    {
        // A second press only requests cancellation and disables the button; the finally block of
        // the running call does the cleanup.
        if (_continuousCancellation is not null)
        {
            _continuousButton.Text = T("Dauerprüfung wird beendet …", "Stopping continuous test …");
            _continuousButton.Enabled = false;
            _continuousCancellation.Cancel();
            return;
        }
        if (_busy || _rows.Count == 0)
        {
            return;
        }
        _continuousCancellation = new CancellationTokenSource();
        var cancellation = _continuousCancellation;
        // The rows are copied when the run starts, so rows added to or removed from _rows
        // afterwards are not probed in this run.
        var list = _rows.ToArray();
        foreach (var row in list)
        {
            row.BeginMeasurements();
        }
        _displayRunCheckCount = null;
        _currentArchive = null;
        _continuousStarted = DateTime.Now;
        _continuousButton.Text = T("Dauerprüfung läuft", "Continuous test running");
        SetBusy(true);
        HideProgress();
        UpdateStatus(T($"Dauerprüfung läuft: {list.Length} Server, bisher 0 Prüfungen je Server.",
            $"Continuous test running: {list.Length} servers, 0 checks per server so far."));
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                // Each round gets its own linked source with a 4-second limit, one second above
                // the probe timeout, so a stalled probe cannot hold up the round.
                using var roundCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                roundCancellation.CancelAfter(TimeSpan.FromSeconds(4));
                var results = await Task.WhenAll(list.Select(async row =>
                {
                    try
                    {
                        return await _ntpClient.ProbeAsync(row.Server, TimeSpan.FromSeconds(3), roundCancellation.Token);
                    }
                    catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                    {
                        return new NtpProbeResult(row.Server, false, "Zeitüberschreitung");
                    }
                }));
                for (var index = 0; index < list.Length; index++)
                {
                    // Each row numbers its attempts from its own count, so rows keep independent
                    // counters.
                    list[index].AddMeasurement(results[index], list[index].Attempts + 1);
                }
                // The smallest count across rows is shown as the number of checks per server.
                var minimumAttempts = list.Min(row => row.Attempts);
                _grid.Refresh();
                UpdateMeasurementCaption(minimumAttempts, true);
                UpdateBestServer();
                _overallChart.SetSeries(_rows.Select((row, index) => row.ToChartSeries(ChartColors.ForIndex(index))).ToArray());
                var elapsed = DateTime.Now - _continuousStarted;
                UpdateStatus(T($"Dauerprüfung läuft: {list.Length} Server · {FormatCheckCount(minimumAttempts)} je Server · Laufzeit {elapsed:hh\\:mm\\:ss}.",
                    $"Continuous test running: {list.Length} servers · {minimumAttempts} checks per server · elapsed {elapsed:hh\\:mm\\:ss}."));
                // The pause between rounds also watches the stop token, so a stop during the pause
                // ends the loop at once through the catch below.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellation.Token);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Normal stop: a running request is immediately unblocked through the cancellation token.
        }
        finally
        {
            foreach (var row in list)
            {
                row.CompleteMeasurements();
            }
            // The list cannot be empty here because the method returns before starting when _rows
            // is empty, so Min does not throw.
            var completedChecks = list.Min(row => row.Attempts);
            var elapsedTime = DateTime.Now - _continuousStarted;
            SaveRun(list, _continuousStarted, true, true);
            _continuousCancellation.Dispose();
            _continuousCancellation = null;
            // The run is still saved after the form is disposed, but controls are updated only
            // while it is alive.
            if (!IsDisposed && !Disposing)
            {
                _continuousButton.Text = T("Dauerprüfung starten", "Start continuous test");
                SetBusy(false);
                UpdateMeasurementCaption(completedChecks, true);
                UpdateBestServer();
                RefreshVisuals();
                ApplyServerLimit();
                UpdateStatus(T($"Dauerprüfung beendet: {list.Length} Server · {FormatCheckCount(completedChecks)} je Server · Laufzeit {elapsedTime:hh\\:mm\\:ss}.",
                    $"Continuous test stopped: {list.Length} servers · {completedChecks} checks per server · elapsed {elapsedTime:hh\\:mm\\:ss}."));
            }
        }
    }
}
