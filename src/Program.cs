using System.Text;
using System.Text.Json;
using Timeserver.Core;

namespace Timeserver.App;

internal static class Program
{
    /// <summary>What the elevated "--apply" start writes into the Windows time configuration.</summary>
    internal sealed record ApplyRequest(string[] Addresses, string Preferred, bool German);

    /// <summary>
    /// "--apply &lt;base64 JSON of ApplyRequest&gt;" only writes the configuration and ends with 0 on
    /// success; otherwise the data folder is set up and the main window runs.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length == 2 && args[0] == "--apply")
        {
            var request = JsonSerializer.Deserialize<ApplyRequest>(Encoding.UTF8.GetString(Convert.FromBase64String(args[1])))!;
            var result = new WindowsTimeConfiguration().ApplyAsync(request.Addresses, request.Preferred, request.German).GetAwaiter().GetResult();
            MessageBox.Show(string.IsNullOrWhiteSpace(result.Details) ? result.Summary : result.Summary + "\n\n" + result.Details,
                request.German ? "Windows-Zeitserver" : "Windows Timeserver", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            return result.Success ? 0 : 1;
        }

        // Settings live in the data folder, so until it is known the texts follow the UI culture
        // as the default settings do.
        var defaults = new AppSettings();
        try
        {
            StorageLayout.Initialize(suggestion =>
            {
                using var dialog = new FolderBrowserDialog
                {
                    Description = defaults.Text("Ordner für Einstellungen, Prüfläufe und Exporte wählen:", "Choose the folder for settings, test runs and exports:"),
                    SelectedPath = suggestion
                };
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : suggestion;
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(defaults.Text("Der Datenordner konnte nicht eingerichtet werden.\n\n", "The data folder could not be set up.\n\n") + exception.Message,
                defaults.Text("Windows-Zeitserver", "Windows Timeserver"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        var problems = TempEnvironment.Check();
        if (problems.Count > 0)
            MessageBox.Show(string.Join("\n", problems), defaults.Text("Windows-Zeitserver", "Windows Timeserver"), MessageBoxButtons.OK, MessageBoxIcon.Warning);

        Application.Run(new MainForm(AppSettings.Load()));
        return 0;
    }
}
