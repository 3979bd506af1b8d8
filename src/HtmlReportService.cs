/*
 * Renders the report rows twice, as an HTML table and as an inline SVG line chart, and joins both
 * into one HTML page. Build writes the head, the styles and the table, then appends the output of
 * BuildCombinedSvg, which draws each server's samples as a polyline over the request index. Every
 * row and server text passes through Encode before it reaches either markup. Numbers go through
 * Invariant or Milliseconds so that they always use a dot as the decimal separator.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Timeserver.App;

/// <summary>Builds the self-contained HTML report and the combined SVG chart from the table rows.</summary>
public static class HtmlReportService
{
    public static string Build(ReportServerData[] data, string subtitle, bool german)
    {
        var title = german ? "Windows-Zeitserver" : "Windows Timeserver";
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html lang=\"").Append(german ? "de" : "en").Append("\">\n<head>\n<meta charset=\"utf-8\">\n<title>").Append(Encode(title)).Append("</title>\n");
        html.Append("<style>body{font-family:'Segoe UI',sans-serif;margin:24px;color:#2d373e}table{border-collapse:collapse;margin:16px 0}th,td{border:1px solid #c8d2da;padding:4px 8px;text-align:left}th{background:#eef2f5}td.number{text-align:right}</style>\n</head>\n<body>\n");
        html.Append("<h1>").Append(Encode(title)).Append("</h1>\n<p>").Append(Encode(subtitle)).Append("</p>\n<table>\n<thead><tr>");
        foreach (var header in german ? ExportService.BaseHeaders : ExportService.EnglishBaseHeaders) html.Append("<th>").Append(Encode(header)).Append("</th>");
        html.Append("</tr></thead>\n<tbody>\n");
        // Each row writes 13 cells: use, server, four texts, six numbers and the server time. The
        // header list chosen above has to keep the same order and count.
        foreach (var row in data)
        {
            html.Append("<tr><td>").Append(row.Use ? (german ? "Ja" : "Yes") : (german ? "Nein" : "No")).Append("</td>");
            // The row's colour goes into the style attribute encoded like any text, so the square
            // before the name matches that server's line in the chart.
            html.Append("<td><span style=\"color:").Append(Encode(row.Color)).Append("\">■</span> ").Append(Encode(row.Server)).Append("</td>");
            foreach (var text in new[] { row.Source, row.Registry, row.Compatibility, row.Status }) html.Append("<td>").Append(Encode(text)).Append("</td>");
            foreach (var number in new[] { row.Attempts.ToString(CultureInfo.InvariantCulture), row.Successful.ToString(CultureInfo.InvariantCulture), Milliseconds(row.Minimum), Milliseconds(row.Median), Milliseconds(row.Mean), Milliseconds(row.Maximum) })
                html.Append("<td class=\"number\">").Append(number).Append("</td>");
            html.Append("<td>").Append(Encode(row.ServerTime)).Append("</td></tr>\n");
        }
        // The chart follows the table inside the same body, so the page needs no separate image
        // file.
        html.Append("</tbody>\n</table>\n").Append(BuildCombinedSvg(data, german)).Append("\n</body>\n</html>\n");
        return html.ToString();
    }

    /// <summary>
    /// One line per server over the request index, scaled like ChartRenderer's linear chart; a null
    /// sample breaks the line. Below the plot a legend of four columns names every server.
    /// </summary>
    public static string BuildCombinedSvg(ReportServerData[] data, bool german)
    {
        const int width = 1200, left = 70, top = 44, right = width - 20;
        // Four legend entries fit in a line of 20 pixels, plus 10 pixels of padding. Five servers
        // give (5 + 3) / 4 = 2 lines, so 2 * 20 + 10 = 50.
        var legendHeight = (data.Length + 3) / 4 * 20 + 10;
        var height = 560 + legendHeight;
        // The legend height cancels out: bottom = 560 + h - 40 - h, so the plot always spans from
        // top 44 to bottom 520 whatever the number of servers.
        var bottom = height - 40 - legendHeight;
        var axisMaximum = ChartMath.NiceAxisMaximum(data.SelectMany(row => row.Samples));
        // At least 2 points keeps points - 1 above zero in X, even with no rows or one sample.
        // X(0) is left 70 and X(points - 1) is right 1180.
        var points = Math.Max(2, data.Select(row => row.Samples.Count).DefaultIfEmpty(2).Max());
        double X(int index) => left + (right - left) * index / (double)(points - 1);
        double Y(double value) => bottom - (bottom - top) * ChartMath.Scale(value, axisMaximum, false);

        var svg = new StringBuilder();
        svg.Append(Invariant($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\" font-family=\"Segoe UI, sans-serif\" font-size=\"12\">\n"));
        svg.Append(Invariant($"<rect width=\"{width}\" height=\"{height}\" fill=\"#ffffff\"/>\n<text x=\"{left}\" y=\"24\" font-size=\"16\" fill=\"#2d373e\">{Encode(german ? "Alle Zeitserver-Abfragen" : "All time-server requests")}</text>\n"));
        // Six gridlines at 0, 1/5 … 5/5 of the axis maximum, each labelled in whole milliseconds.
        for (var tick = 0; tick <= 5; tick++)
        {
            var y = Y(axisMaximum * tick / 5);
            svg.Append(Invariant($"<line x1=\"{left}\" y1=\"{y:0.#}\" x2=\"{right}\" y2=\"{y:0.#}\" stroke=\"#dce2e7\"/><text x=\"{left - 6}\" y=\"{y + 4:0.#}\" text-anchor=\"end\" fill=\"#2d373e\">{axisMaximum * tick / 5:0} ms</text>\n"));
        }
        // About ten index labels at most. With 25 points, labelEvery is ceil(2.5) = 3, so labels
        // 1, 4, … 25 are shown.
        var labelEvery = Math.Max(1, (int)Math.Ceiling(points / 10.0));
        for (var index = 0; index < points; index += labelEvery)
            svg.Append(Invariant($"<text x=\"{X(index):0.#}\" y=\"{bottom + 18}\" text-anchor=\"middle\" fill=\"#2d373e\">{index + 1}</text>\n"));
        svg.Append(Invariant($"<line x1=\"{left}\" y1=\"{bottom}\" x2=\"{right}\" y2=\"{bottom}\" stroke=\"#505a62\"/><line x1=\"{left}\" y1=\"{top}\" x2=\"{left}\" y2=\"{bottom}\" stroke=\"#505a62\"/>\n"));
        for (var row = 0; row < data.Length; row++)
        {
            var path = new StringBuilder();
            var drawing = false;
            for (var index = 0; index < data[row].Samples.Count; index++)
            {
                // A null sample clears drawing, so the next value starts a new segment with M
                // instead of joining with L. For 10, null, 20, 30 this gives M, then M and L.
                if (data[row].Samples[index] is not { } value) { drawing = false; continue; }
                path.Append(Invariant($"{(drawing ? " L" : " M")}{X(index):0.#} {Y(value):0.#}"));
                drawing = true;
            }
            // A row with no successful sample adds no path but still gets its legend entry below.
            if (path.Length > 0)
                svg.Append("<path d=\"").Append(path.ToString().Trim()).Append("\" fill=\"none\" stroke-width=\"1.5\" stroke=\"").Append(Encode(data[row].Color)).Append("\"><title>").Append(Encode(data[row].Server)).Append("</title></path>\n");
            var legendX = 10 + row % 4 * ((width - 24) / 4);
            var legendY = bottom + 38 + row / 4 * 20;
            svg.Append(Invariant($"<line x1=\"{legendX}\" y1=\"{legendY}\" x2=\"{legendX + 18}\" y2=\"{legendY}\" stroke-width=\"3\" stroke=\"")).Append(Encode(data[row].Color)).Append("\"/>");
            svg.Append(Invariant($"<text x=\"{legendX + 23}\" y=\"{legendY + 4}\" fill=\"#2d373e\">")).Append(Encode(data[row].Server)).Append("</text>\n");
        }
        return svg.Append("</svg>").ToString();
    }

    /// <summary>
    /// One decimal, so 12.345 gives "12.3". A missing statistic shows a dash.
    /// </summary>
    private static string Milliseconds(double? value) => value?.ToString("0.0", CultureInfo.InvariantCulture) ?? "–";
    private static string Encode(string text) => WebUtility.HtmlEncode(text);
    /// <summary>
    /// Formats interpolated numbers with the invariant culture, so SVG coordinates never carry a
    /// comma under a German locale.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
