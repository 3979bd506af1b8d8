/*
 * Declares the main window's controls and state fields and builds the window in its constructor.
 * The constructor stacks a five-row layout: header, button bar, info labels, a tab control holding
 * the grid, chart and web preview, and a progress strip. It then wires button and grid events to
 * the action methods and runs the initial setup in a fixed order. After the window is first shown,
 * it restores the saved update state, loads the latest saved run or starts an automatic check, and
 * looks for updates. T chooses between the German and English text through the settings.
 */
using System.ComponentModel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timeserver.Core;

namespace Timeserver.App;

internal sealed partial class MainForm : Form
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Copied from the settings at start-up; these are the values the captions, best-server
    /// threshold and eligibility checks read.
    /// </summary>
    private int _checkCount;
    private int _testPeriodSeconds;
    /// <summary>
    /// The grid's rows are bound ServerRow items, as ShowGraphHover's DataBoundItem check relies
    /// on. BindingList reports list changes to bound controls.
    /// </summary>
    private readonly BindingList<ServerRow> _rows = new();
    private readonly List<ServerRow> _suppressedRows = [];
    private readonly DataGridView _grid = new();
    private readonly Button _checkButton = new() { AutoSize = true };
    private readonly Button _continuousButton = new() { AutoSize = true };
    private readonly Button _monitorButton = new() { AutoSize = true };
    private readonly Button _cancelButton = new() { AutoSize = true };
    private readonly Button _selectButton = new() { AutoSize = true };
    private readonly Button _widthButton = new() { AutoSize = true };
    private readonly Button _applyButton = new() { AutoSize = true };
    private readonly Button _columnsButton = new() { AutoSize = true };
    private readonly Button _addButton = new() { AutoSize = true };
    private readonly Button _scaleButton = new() { AutoSize = true };
    private readonly TextBox _customServer = new() { Width = 220, Margin = new Padding(12, 5, 3, 3) };
    private readonly ComboBox _runSelector = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, Margin = new Padding(12, 5, 3, 3) };
    private readonly TabControl _views = new() { Dock = DockStyle.Fill };
    private readonly LatencyChartControl _overallChart = new() { Dock = DockStyle.Fill };
    private readonly WebView2 _webPreview = new() { Dock = DockStyle.Fill };
    private CoreWebView2Environment? _webEnvironment;
    private readonly GraphToolTip _graphToolTip = new();
    private readonly ToolTip _toolTip = new();
    private readonly Label _titleLabel = new() { AutoSize = true, Font = new Font("Segoe UI Semibold", 16f) };
    private readonly Label _subtitleLabel = new() { AutoSize = true };
    private readonly Label _noteLabel = new() { AutoSize = true, ForeColor = Color.DimGray };
    private readonly Label _regionLabel = new() { AutoSize = true, Margin = new Padding(3, 6, 3, 0) };
    private readonly Label _bestLabel = new() { AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Margin = new Padding(3, 3, 3, 6) };
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ProgressStrip _progress = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly TableLayoutPanel _root = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(10, 6, 10, 6) };
    private readonly NotifyIcon _trayIcon = new();
    private readonly ContextMenuStrip _trayMenu = new();
    private readonly ToolStripMenuItem _trayOpenItem = new();
    private readonly ToolStripMenuItem _trayStopItem = new();
    private readonly ToolStripMenuItem _trayExitItem = new();
    private readonly ContextMenuStrip _columnMenu = new();
    /// <summary>
    /// Each cancellation source is non-null only while its mode runs; ToggleMonitorAsync uses a
    /// non-null _monitorCancellation to mean that monitoring is active.
    /// </summary>
    private CancellationTokenSource? _checkCancellation;
    private CancellationTokenSource? _continuousCancellation;
    private CancellationTokenSource? _monitorCancellation;
    private bool _busy;
    private bool _updateRequired;
    private bool _exitRequested;
    private bool _refreshingRunSelector;
    private bool _optimizingWidths;
    private TestRunArchive? _currentArchive;
    /// <summary>
    /// When set, this replaces _checkCount as the run size in UpdateBestServer's 80% threshold.
    /// </summary>
    private int? _displayRunCheckCount;
    private readonly WindowsRegion _region = WindowsRegion.Current();
    private readonly WindowsTimeConfiguration _configuration = new();
    private readonly NtpClient _ntpClient = new();
    private Dictionary<int, int>? _savedWidths;
    /// <summary>
    /// -1 means no cell is hovered; a header hover stores row -1 with the column index.
    /// </summary>
    private int _hoverRow = -1;
    private int _hoverColumn = -1;
    private readonly Dictionary<int, bool> _sortAscending = [];
    private DateTime _continuousStarted;
    private DateTime _monitorStarted;
    /// <summary>
    /// Empty whenever no monitor run is active, which makes SaveMonitorSnapshot do nothing.
    /// </summary>
    private ServerRow[] _monitorRows = [];
    /// <summary>
    /// Fed back into MonitorIntervalMath.NextSeconds to derive the next wait between rounds, and
    /// reset to 0 when a run starts or ends.
    /// </summary>
    private int _lastMonitorDelaySeconds;

    public MainForm(AppSettings settings)
    {
        _settings = settings;
        _checkCount = settings.CheckCount;
        _testPeriodSeconds = settings.TestPeriodSeconds;
        Font = new Font("Segoe UI", 9f);
        Size = new Size(1400, 900);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;

        var header = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        header.Controls.AddRange([_titleLabel, _subtitleLabel, _noteLabel]);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
        buttons.Controls.AddRange([_checkButton, _continuousButton, _monitorButton, _cancelButton, _selectButton, _applyButton, _widthButton, _columnsButton, _scaleButton, _customServer, _addButton, _runSelector]);
        var information = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        information.Controls.AddRange([_regionLabel, _bestLabel]);
        foreach (Control page in new Control[] { _grid, _overallChart, _webPreview })
        {
            var tab = new TabPage();
            tab.Controls.Add(page);
            _views.TabPages.Add(tab);
        }
        // Three auto-sized rows hold the header, buttons and labels, and the views take all
        // remaining height. The progress row starts at zero height, so the hidden strip takes up
        // no space.
        for (var row = 0; row < 3; row++) _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
        _root.Controls.Add(header, 0, 0);
        _root.Controls.Add(buttons, 0, 1);
        _root.Controls.Add(information, 0, 2);
        _root.Controls.Add(_views, 0, 3);
        _root.Controls.Add(_progress, 0, 4);
        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(_status);
        // _root is docked to fill, so it takes the space left over after the status strip and menu
        // have docked.
        Controls.Add(_root);
        Controls.Add(statusStrip);
        var menu = BuildMenu();
        Controls.Add(menu);
        MainMenuStrip = menu;

        _checkButton.Click += async (_, _) => await CheckRowsAsync(_rows.ToArray());
        // A right-click on the check button opens the check-count menu, and one on the monitor
        // button below opens the monitor settings instead of starting a run.
        _checkButton.MouseUp += (_, e) => { if (e.Button == MouseButtons.Right) ShowCheckCountMenu(_checkButton); };
        _continuousButton.Click += async (_, _) => await ToggleContinuousCheckAsync();
        _monitorButton.Click += async (_, _) => await ToggleMonitorAsync();
        _monitorButton.MouseUp += (_, e) => { if (e.Button == MouseButtons.Right) ShowMonitorSettingsDialog(); };
        _cancelButton.Click += (_, _) => CancelActiveTest();
        _selectButton.Click += (_, _) => SelectReliable();
        _widthButton.Click += (_, _) => ToggleOptimalWidths();
        _applyButton.Click += async (_, _) => await ApplySelectedAsync();
        _columnsButton.Click += (_, _) => ShowColumnMenu(_columnsButton);
        _addButton.Click += (_, _) => AddCustomServer();
        _scaleButton.Click += (_, _) =>
        {
            // The button caption names the scale a click would switch to, not the one currently
            // shown.
            _overallChart.Logarithmic = !_overallChart.Logarithmic;
            _overallChart.Invalidate();
            _scaleButton.Text = _overallChart.Logarithmic ? "Linear" : T("Logarithmisch", "Logarithmic");
        };
        // Mono's grid raises CellMouseEnter for data cells only, so header cells are found by hit test.
        _grid.MouseMove += (_, e) => { if (_grid.HitTest(e.X, e.Y) is { Type: DataGridViewHitTestType.ColumnHeader } hit) ShowGraphHover(-1, hit.ColumnIndex); };
        _runSelector.SelectedIndexChanged += (_, _) => LoadSelectedRun();
        FormClosing += OnFormClosing;
        FormClosed += MainForm_FormClosed;
        KeyDown += MainForm_KeyDown;

        // The grid is configured before rows are loaded into it. ApplyLanguage sets the texts
        // before SetBusy(false) enables the controls.
        ConfigureGrid();
        ConfigureTray();
        LoadServerRows();
        ApplyServerLimit();
        RefreshRunSelector();
        ApplyLanguage();
        SetBusy(false);
        // The remembered update state is applied first, so that a required update also keeps the
        // automatic check from starting.
        Shown += async (_, _) =>
        {
            ApplyRememberedUpdateState(notify: false);
            // The automatic check is started without waiting, so the update check runs at the same
            // time.
            if (!TryLoadLatestRun() && !_updateRequired) _ = CheckRowsAsync(_rows.ToArray());
            await CheckForUpdatesAsync(manual: false);
        };
    }

    /// <summary>
    /// Every UI string goes through this helper, so the choice of language is made in one place by
    /// AppSettings.Text.
    /// </summary>
    private string T(string german, string english) => _settings.Text(german, english);
}
