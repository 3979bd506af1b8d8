using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Win32;
using Timeserver.App;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Timeserver.Core.Tests;

/// <summary>
/// Runs a scenario on its own UI thread against the program's main window. The data folder is a
/// fresh temporary one for the whole test run (the user's configured folder stays configured),
/// modal dialogs are answered by a timer, and private members are reached by reflection.
/// </summary>
internal sealed class WindowHarness : IDisposable
{
    private const string LayoutKey = @"Software\ZensatraSoftware\WindowsZeitserver";
    private static readonly BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly Lazy<string> Data = new(CreateDataFolder);
    private readonly System.Windows.Forms.Timer _dialogTimer = new() { Interval = 50 };

    /// <summary>Texts of the message boxes shown so far, in order.</summary>
    public List<string> Messages { get; } = [];

    /// <summary>Answers for the next dialogs other than message boxes; unanswered ones are cancelled.</summary>
    public Queue<Action<Form>> Answers { get; } = new();

    /// <summary>The result a message box with a No button gets; the others get OK.</summary>
    public DialogResult YesNoAnswer { get; set; } = DialogResult.No;

    public MainForm Window { get; private set; } = null!;

    public static string DataDirectory => Data.Value;

    private WindowHarness()
    {
        _dialogTimer.Tick += (_, _) => AnswerDialogs();
        _dialogTimer.Start();
    }

    /// <summary>
    /// Writes fresh settings (two checks in one second, English, 127.0.0.1 as custom server, then
    /// the scenario's changes), empties Runs/ and runs the scenario on an STA thread; the window is
    /// shown and its automatic first check has ended. The Windows time configuration is empty at
    /// the start and put back at the end.
    /// </summary>
    public static void Run(Action<WindowHarness> scenario, Action<AppSettings>? configure = null, bool open = true)
    {
        _ = Data.Value;
        using var registry = CoreServiceTests.EmptyTimeConfiguration();
        if (Directory.Exists(RunArchiveService.RunsDirectory)) Directory.Delete(RunArchiveService.RunsDirectory, true);
        var settings = new AppSettings { CheckCount = 2, TestPeriodSeconds = 1, Language = UiLanguage.English, CustomServers = ["127.0.0.1"], UpdateLastCheckDate = DateTime.Today.ToString("yyyy-MM-dd") };
        configure?.Invoke(settings);
        settings.Save();

        ExceptionDispatchInfo? failure = null;
        using var finished = new ManualResetEventSlim();
        UiThread.Value.Add(() =>
        {
            try
            {
                using var harness = new WindowHarness();
                if (open)
                {
                    // Shown starts the configured check by itself when no run is saved yet.
                    harness.Window = new MainForm(AppSettings.Load());
                    harness.Window.Show();
                    harness.Pump(0.2);
                    harness.PumpUntil(() => !harness.Busy);
                }
                scenario(harness);
            }
            catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
            finally { finished.Set(); }
        });
        if (!finished.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("The window scenario did not finish.");
        failure?.Throw();
    }

    /// <summary>
    /// One STA thread runs every scenario: Mono's WindowsFormsSynchronizationContext posts to the
    /// thread that first created it, so windows on a second thread would never see their awaits
    /// continue.
    /// </summary>
    private static readonly Lazy<System.Collections.Concurrent.BlockingCollection<Action>> UiThread = new(() =>
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var item in work.GetConsumingEnumerable()) item();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    });

    /// <summary>Processes window messages until the condition holds.</summary>
    public void PumpUntil(Func<bool> condition, double seconds = 30)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > deadline) throw new TimeoutException("Condition not reached in time. Status: " + (Window is null ? "no window" : Get<ToolStripStatusLabel>("_status").Text + " / " + Get<Label>("_regionLabel").Text));
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public void Pump(double seconds) { var end = DateTime.Now.AddSeconds(seconds); PumpUntil(() => DateTime.Now >= end, seconds + 5); }

    public T Get<T>(string field) => (T)Window.GetType().GetField(field, Members)!.GetValue(Window)!;

    public void Set(string field, object? value) => Window.GetType().GetField(field, Members)!.SetValue(Window, value);

    /// <summary>Calls a private method of the window; a returned task is awaited by pumping.</summary>
    public object? Call(string method, params object?[] arguments)
    {
        var result = Window.GetType().GetMethods(Members).Single(candidate => candidate.Name == method && candidate.GetParameters().Length == arguments.Length).Invoke(Window, arguments);
        if (result is Task task)
        {
            PumpUntil(() => task.IsCompleted, 120);
            task.GetAwaiter().GetResult();
        }
        return result;
    }

    public bool Busy => Get<bool>("_busy");

    /// <summary>Clicks a button and pumps until the window is no longer busy.</summary>
    public void Click(string button, bool waitWhileBusy = true)
    {
        Get<Button>(button).PerformClick();
        Pump(0.1);
        if (waitWhileBusy) PumpUntil(() => !Busy, 120);
    }

    /// <summary>Raises a protected On… event method of a control, as Windows Forms does for input.</summary>
    public static void Raise(Control control, string method, EventArgs arguments)
        => control.GetType().GetMethods(Members).First(candidate => candidate.Name == method && candidate.GetParameters().Length == 1).Invoke(control, [arguments]);

    /// <summary>
    /// Serves the given manifest text on a free loopback port and points the update check at it
    /// until disposed; the last request's installation_id is kept.
    /// </summary>
    public static IDisposable ServeManifest(Func<string> body, Action<string?>? installationId = null)
    {
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((System.Net.IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        var listener = new System.Net.HttpListener { Prefixes = { url } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                installationId?.Invoke(context.Request.QueryString["installation_id"]);
                context.Response.Close(System.Text.Encoding.UTF8.GetBytes(body()), willBlock: true);
            }
        });
        var previous = Environment.GetEnvironmentVariable(ManifestVariable);
        Environment.SetEnvironmentVariable(ManifestVariable, url + "version.json");
        return new Disposable(() => { listener.Close(); Environment.SetEnvironmentVariable(ManifestVariable, previous); });
    }

    private const string ManifestVariable = "TIMESERVER_UPDATE_MANIFEST_URL";

    internal sealed class Disposable(Action dispose) : IDisposable { public void Dispose() => dispose(); }

    public IEnumerable<object> Rows => Get<System.Collections.IEnumerable>("_rows").Cast<object>();

    public object Row(string server) => Rows.Single(row => Value<string>(row, "Server") == server);

    /// <summary>A property or field of the object, private fields of base classes included.</summary>
    public static T Value<T>(object target, string member)
    {
        if (target.GetType().GetProperty(member, Members) is { } property) return (T)property.GetValue(target)!;
        for (var type = target.GetType(); ; type = type.BaseType!)
            if (type.GetField(member, Members) is { } field) return (T)field.GetValue(target)!;
    }

    public static object? Invoke(object target, string method, params object?[] arguments)
        => target.GetType().GetMethods(Members).Single(candidate => candidate.Name == method && candidate.GetParameters().Length == arguments.Length).Invoke(target, arguments);

    /// <summary>The menu item reached by the given captions from the window's menu strip.</summary>
    public ToolStripMenuItem Menu(params string[] path)
    {
        ToolStripItemCollection items = Window.MainMenuStrip!.Items;
        ToolStripMenuItem? item = null;
        foreach (var caption in path)
        {
            item = items.OfType<ToolStripMenuItem>().Single(candidate => candidate.Text == caption);
            items = item.DropDownItems;
        }
        return item!;
    }

    /// <summary>An item of a context menu that is open now.</summary>
    public static ToolStripMenuItem OpenMenuItem(string text)
        => ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", Members)!.GetValue(null)!)
            .Select(reference => reference.Target).OfType<ToolStripDropDown>().Where(menu => menu.Visible)
            .SelectMany(menu => menu.Items.OfType<ToolStripMenuItem>()).Last(item => item.Text == text);

    public static TestRunArchive[] SavedRuns() => RunArchiveService.List().Select(summary => summary.Run).ToArray();

    /// <summary>Fills a file dialog's name box and presses its open or save button.</summary>
    public static Action<Form> FileName(string path) => form =>
    {
        var dialog = Value<object>(form, "owner");
        Value<ComboBox>(dialog, "fileNameComboBox").Text = path;
        Value<Button>(dialog, "openSaveButton").PerformClick();
    };

    /// <summary>Sets the dialog's first number box and presses OK.</summary>
    public static Action<Form> Number(decimal value) => form =>
    {
        form.Controls.OfType<NumericUpDown>().First().Value = value;
        ((Button)form.AcceptButton!).PerformClick();
    };

    /// <summary>Runs once when a main window that the program itself opened is shown and idle.</summary>
    public Action? WhenWindowOpens { get; set; }

    /// <summary>Program.Main as the program starts; a window it opens becomes Window.</summary>
    public int Main(params string[] arguments)
        => WithDataFolder(DataDirectory, () => (int)typeof(MainForm).Assembly.GetType("Timeserver.App.Program")!.GetMethod("Main", Members)!.Invoke(null, [arguments])!);

    private void AnswerDialogs()
    {
        if (Window is null && Application.OpenForms.OfType<MainForm>().FirstOrDefault() is { Visible: true } opened) Window = opened;
        if (WhenWindowOpens is { } opens && Window is { Visible: true } && !Busy)
        {
            WhenWindowOpens = null;
            opens();
        }
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
        {
            if (form == Window || form is MainForm || !form.Visible || !form.Modal) continue;
            if (form.GetType().Name == "MessageBoxForm")
            {
                Messages.Add(Value<string>(form, "msgbox_text"));
                var buttons = Value<Button[]>(form, "buttons");
                form.DialogResult = buttons.Any(button => button?.DialogResult == DialogResult.No) ? YesNoAnswer : DialogResult.OK;
            }
            else if (Answers.Count > 0) Answers.Dequeue()(form);
            else form.DialogResult = DialogResult.Cancel;
        }
    }

    public void Dispose()
    {
        _dialogTimer.Dispose();
        if (Window is { IsDisposed: false })
        {
            Call("RequestExit");
            Window.Dispose();
        }
    }

    private static string CreateDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "windows-zeitserver-window-tests", Guid.NewGuid().ToString("N"));
        return WithDataFolder(folder, () =>
        {
            StorageLayout.Initialize(_ => throw new InvalidOperationException("The configured folder must be used."));
            return folder;
        });
    }

    /// <summary>
    /// StorageLayout reads the data folder from HKCU while it initialises; the user's own value is
    /// put back right afterwards.
    /// </summary>
    private static T WithDataFolder<T>(string folder, Func<T> action)
    {
        string? previous;
        using (var key = Registry.CurrentUser.CreateSubKey(LayoutKey))
        {
            previous = key.GetValue("DataDir") as string;
            key.SetValue("DataDir", folder);
        }
        try { return action(); }
        finally
        {
            using var restore = Registry.CurrentUser.CreateSubKey(LayoutKey);
            if (previous is null) restore.DeleteValue("DataDir", false); else restore.SetValue("DataDir", previous);
        }
    }
}
