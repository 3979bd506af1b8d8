using System.Globalization;

namespace Timeserver.Core;

/// <summary>The region from the user's regional settings, as the server suggestions use it.</summary>
public sealed record WindowsRegion(string CountryCode, string CountryName)
{
    public static WindowsRegion Current()
    {
        var region = RegionInfo.CurrentRegion;
        return new WindowsRegion(region.TwoLetterISORegionName.ToUpperInvariant(), region.DisplayName);
    }
}
