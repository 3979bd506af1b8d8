namespace Timeserver.Core;

/// <summary>
/// How monitoring waits between rounds. The order matches the monitor settings dialog, which
/// casts its combo box index to this enum.
/// </summary>
public enum MonitorIntervalMode
{
    Prime,
    Fixed,
    RandomTenPercent,
    RandomTwentyFivePercent,
    RandomTwoToFourHundredSeconds
}
