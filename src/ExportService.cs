/*
 * Exports time-server rows as CSV, tab-separated text, JSON, plain XML, SpreadsheetML (.xls) or an
 * OpenDocument spreadsheet, and supplies the matching file-dialog filter. Write builds one header
 * row from the rows, then pads every row to that width, so each writer can read row[i] for every
 * header. The german flag chooses the header language, but XML element, root and sheet names stay
 * German either way.
 */
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using System.Xml;

namespace Timeserver.App;

public static class ExportService
{
    /// <summary>
    /// Both arrays must keep the same 13 entries in the same order, because BuildHeaders measures
    /// extra columns against BaseHeaders.Length whichever language is used.
    /// </summary>
    internal static readonly string[] BaseHeaders = ["Nutzen","Zeitserver","Herkunft","Registry","Kompatibilität","Prüfstatus","Prüfungen","Antworten","Minimum","Median","Mittelwert","Maximum","Serverzeit (lokal)"];
    internal static readonly string[] EnglishBaseHeaders = ["Use","Time server","Source","Registry","Compatibility","Test status","Checks","Responses","Minimum","Median","Mean","Maximum","Server time (local)"];

    /// <summary>
    /// Returns a description|pattern pair as file dialogs expect; the format is matched
    /// case-insensitively, and an unknown format falls back to all files instead of throwing as
    /// Write does.
    /// </summary>
    public static string FilterFor(string format, bool german = true) => format.ToUpperInvariant() switch {
        "CSV" => german ? "CSV-Datei (*.csv)|*.csv" : "CSV file (*.csv)|*.csv",
        "TXT" => german ? "Textdatei (*.txt)|*.txt" : "Text file (*.txt)|*.txt",
        "JSON" => german ? "JSON-Datei (*.json)|*.json" : "JSON file (*.json)|*.json",
        "XML" => german ? "XML-Datei (*.xml)|*.xml" : "XML file (*.xml)|*.xml",
        "ODS" => german ? "OpenDocument-Tabelle (*.ods)|*.ods" : "OpenDocument spreadsheet (*.ods)|*.ods",
        "XLS" => german ? "Excel-XML-Tabelle (*.xls)|*.xls" : "Excel XML spreadsheet (*.xls)|*.xls",
        _ => german ? "Alle Dateien (*.*)|*.*" : "All files (*.*)|*.*"
    };

    public static void Write(string path, string format, IReadOnlyList<string[]> rows, bool german = true)
    {
        var headers = BuildHeaders(rows, german);
        // Example: with 16 headers, a 14-entry row gains two empty strings; Take never shortens a
        // row because the header width comes from the longest row.
        var normalized = rows.Select(row => row.Concat(Enumerable.Repeat("", Math.Max(0, headers.Length - row.Length))).Take(headers.Length).ToArray()).ToArray();
        switch (format.ToUpperInvariant())
        {
            // Delimited files get a UTF-8 byte order mark, while the JSON file below is written
            // without one.
            case "CSV": File.WriteAllText(path, Delimited(headers, normalized, ';'), new UTF8Encoding(true)); break;
            case "TXT": File.WriteAllText(path, Delimited(headers, normalized, '\t'), new UTF8Encoding(true)); break;
            case "JSON": WriteJson(path, headers, normalized); break;
            case "XML": WriteXml(path, headers, normalized, false); break;
            case "XLS": WriteXml(path, headers, normalized, true); break;
            case "ODS": WriteOds(path, headers, normalized); break;
            default: throw new ArgumentOutOfRangeException(nameof(format));
        }
    }

    private static string[] BuildHeaders(IReadOnlyList<string[]> rows, bool german)
    {
        // Each entry past the 13 base columns counts as one request result. Rows of 13, 15 and 16
        // entries give 3, producing Abfrage 1 to 3. An empty list yields 0 through DefaultIfEmpty,
        // and Math.Max stops shorter rows from making the count negative.
        var maxAttempts = Math.Max(0, rows.Select(row => row.Length - BaseHeaders.Length).DefaultIfEmpty(0).Max());
        List<string> headers = new(); headers.AddRange(german ? BaseHeaders : EnglishBaseHeaders);
        headers.AddRange(Enumerable.Range(1, maxAttempts).Select(index => german ? $"Abfrage {index}" : $"Request {index}"));
        return headers.ToArray();
    }

    private static string Delimited(string[] headers, IReadOnlyList<string[]> rows, char delimiter) => string.Join(Environment.NewLine, new[] { headers }.Concat(rows).Select(row => string.Join(delimiter, row.Select(value => EscapeDelimited(value, delimiter)))));
    /// <summary>
    /// Quotes a value only if it holds the delimiter, a double quote, CR or LF, doubling inner
    /// quotes, so a"b becomes "a""b".
    /// </summary>
    internal static string EscapeDelimited(string value, char delimiter) => value.IndexOfAny([delimiter, '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

    private static void WriteJson(string path, string[] headers, IReadOnlyList<string[]> rows)
    {
        // ToDictionary would throw on repeated keys, which cannot happen because the base headers
        // and the numbered request headers are all distinct.
        var objects = rows.Select(row => headers.Select((header, index) => (header, value: row[index])).ToDictionary(item => item.header, item => item.value)).ToArray();
        File.WriteAllText(path, JsonSerializer.Serialize(objects, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }

    private static void WriteXml(string path, string[] headers, IReadOnlyList<string[]> rows, bool spreadsheet)
    {
        XmlWriterSettings settings = new() { Indent = true, Encoding = new UTF8Encoding(true) };
        using var writer = XmlWriter.Create(path, settings);
        // EncodeLocalName escapes characters not allowed in element names, so a header such as
        // Time server becomes Time_x0020_server.
        if (!spreadsheet) { writer.WriteStartElement("zeitserver"); foreach (var row in rows) { writer.WriteStartElement("server"); for (int i = 0; i < headers.Length; i++) writer.WriteElementString(XmlConvert.EncodeLocalName(headers[i]), row[i]); writer.WriteEndElement(); } writer.WriteEndElement(); return; }
        // The header row is written as the first Row, and every cell is typed String, so numbers
        // keep their exact text.
        writer.WriteStartElement("Workbook", "urn:schemas-microsoft-com:office:spreadsheet");
        writer.WriteAttributeString("xmlns", "ss", null, "urn:schemas-microsoft-com:office:spreadsheet");
        writer.WriteStartElement("Worksheet"); writer.WriteAttributeString("ss", "Name", null, "Zeitserver"); writer.WriteStartElement("Table");
        foreach (var row in new[] { headers }.Concat(rows)) { writer.WriteStartElement("Row"); foreach (var value in row) { writer.WriteStartElement("Cell"); writer.WriteStartElement("Data"); writer.WriteAttributeString("ss", "Type", null, "String"); writer.WriteString(value); writer.WriteEndElement(); writer.WriteEndElement(); } writer.WriteEndElement(); }
        writer.WriteEndElement(); writer.WriteEndElement(); writer.WriteEndElement();
    }

    private static void WriteOds(string path, string[] headers, IReadOnlyList<string[]> rows)
    {
        // ZipFile.Open in Create mode fails on an existing file, so an earlier export at the same
        // path is removed first.
        if (File.Exists(path)) File.Delete(path);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // The mimetype entry comes first and uncompressed, as the ODF package format requires.
        using (var stream = archive.CreateEntry("mimetype", CompressionLevel.NoCompression).Open()) using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) { writer.Write("application/vnd.oasis.opendocument.spreadsheet"); }
        // ODF also requires the manifest that lists the package and its content; only one entry can
        // be open at a time, so it is written before content.xml.
        using (var stream = archive.CreateEntry("META-INF/manifest.xml", CompressionLevel.Optimal).Open()) using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) { writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.2\"><manifest:file-entry manifest:full-path=\"/\" manifest:version=\"1.2\" manifest:media-type=\"application/vnd.oasis.opendocument.spreadsheet\"/><manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/></manifest:manifest>"); }
        // Using declarations dispose in reverse order, so the XML writer flushes into this entry
        // before the stream and then the archive close.
        using var contentStream = archive.CreateEntry("content.xml", CompressionLevel.Optimal).Open();
        using var content = XmlWriter.Create(contentStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true });
        content.WriteStartElement("office", "document-content", "urn:oasis:names:tc:opendocument:xmlns:office:1.0");
        content.WriteAttributeString("xmlns", "table", null, "urn:oasis:names:tc:opendocument:xmlns:table:1.0"); content.WriteAttributeString("xmlns", "text", null, "urn:oasis:names:tc:opendocument:xmlns:text:1.0"); content.WriteAttributeString("office", "version", null, "1.2");
        content.WriteStartElement("office", "body", null); content.WriteStartElement("office", "spreadsheet", null); content.WriteStartElement("table", "table", null); content.WriteAttributeString("table", "name", null, "Zeitserver");
        // As in the XLS output, the headers come first and every cell is a string cell holding one
        // text paragraph.
        foreach (var row in new[] { headers }.Concat(rows)) { content.WriteStartElement("table", "table-row", null); foreach (var value in row) { content.WriteStartElement("table", "table-cell", null); content.WriteAttributeString("office", "value-type", null, "string"); content.WriteElementString("text", "p", null, value); content.WriteEndElement(); } content.WriteEndElement(); }
        content.WriteEndElement(); content.WriteEndElement(); content.WriteEndElement(); content.WriteEndElement();
    }
}
