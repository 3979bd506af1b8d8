// Stand-in for Application.SetHighDpiMode and HighDpiMode, which .NET Framework 4.8 and Mono's
// Windows Forms lack. Mono has no DPI awareness mode to set, so the call changes nothing and
// reports that, as the real method does when the mode cannot be set.
namespace System.Windows.Forms;

public enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

internal static class HighDpiModeStandIn
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
