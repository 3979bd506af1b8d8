namespace Timeserver.App;

/// <summary>
/// Flüchtige UI- und Tray-Regeln. Die serverseitige Diensterzwingung bleibt im Manager.
/// </summary>
public static class TrayClosePolicy
{
    /// <summary>
    /// Minimiert nur das vom Benutzer angeforderte Schließen, wenn Monitoring läuft
    /// und keine echte Programmbeendigung angefordert wurde.
    /// </summary>
    public static bool ShouldMinimize(bool monitoringActive, bool exitRequested, bool userClosing)
        => monitoringActive && !exitRequested && userClosing;
}
