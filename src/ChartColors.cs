/*
 * Generates chart colors from an index. Each index steps the hue 137.508 degrees further around
 * the color wheel, and the hue is then converted from HSL to RGB.
 */
using System.Drawing;

namespace Timeserver.App;

internal static class ChartColors
{
    /// <summary>
    /// Index 1 gives hue 137.508 at lightness 0.48; index 3 gives hue 52.524 at the darker
    /// lightness of 0.40 used for every third index.
    /// </summary>
    public static Color ForIndex(int index) => FromHsl(
        (index * 137.508) % 360.0,
        0.68,
        index % 3 == 0 ? 0.40 : 0.48);

    private static Color FromHsl(double hue, double saturation, double lightness)
    {
        double chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        double segment = chroma * (1 - Math.Abs((hue / 60 % 2) - 1));
        double offset = lightness - chroma / 2;
        // Each 60-degree hue sector places the chroma, the intermediate segment value and zero
        // into a different order of red, green and blue.
        var (red, green, blue) = hue switch
        {
            < 60 => (chroma, segment, 0.0),
            < 120 => (segment, chroma, 0.0),
            < 180 => (0.0, chroma, segment),
            < 240 => (0.0, segment, chroma),
            < 300 => (segment, 0.0, chroma),
            _ => (chroma, 0.0, segment)
        };
        return Color.FromArgb(ToComponent(red), ToComponent(green), ToComponent(blue));

        // Adds the lightness offset back and scales 0–1 to 0–255 by truncation.
        int ToComponent(double value) => (int)((value + offset) * 255);
    }
}
