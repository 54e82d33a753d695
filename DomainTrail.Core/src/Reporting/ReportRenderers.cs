using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;

namespace DomainTrail.Core.Reporting;

/// <summary>
/// Turns a <see cref="Report"/> into a self-contained HTML page, a CSV, or a PDF. The PDF is
/// painted with MigraDoc; PdfSharp is told once per process, before the first PDF, to use the
/// system's fonts unless a font resolver is already in place.
/// </summary>
public static class ReportRenderers
{
    /// <summary>Rows per table the PDF paints; the complete set stays in the CSV export.</summary>
    public const int MaxPdfRowsPerTable = 1500;
    private static readonly object FontGate = new();
    private static bool _fontsConfigured;

    /// <summary>
    /// Null becomes empty, and every piece of report text in the HTML passes through here.
    /// </summary>
    private static string H(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>SHA-256 over the report's text content; stamped in the footer so the sealed PDF can
    /// be told apart from any edited copy (the investigator's evidence-integrity need).</summary>
    public static string DataHash(Report r)
    {
        var sb = new StringBuilder();
        // Only the title, period, domain, table titles and row cells feed the hash. Columns,
        // notes, warnings, disclaimer, preparer and time do not, so editing those leaves the hash
        // unchanged.
        sb.Append(r.Title).Append('|').Append(r.Period).Append('|').Append(r.Domain).Append('\n');
        foreach (var t in r.Tables)
        {
            sb.Append(t.Title).Append('\n');
            foreach (var row in t.Rows)
                sb.Append(string.Join("\t", row)).Append('\n');
        }
        // Lowercase hex, always 64 characters; the PDF footer shows only the first 16.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    public static string Html(Report r)
    {
        var o = new StringBuilder();
        o.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>")
         .Append(H(r.Title)).Append("</title><style>")
         .Append("body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#1b2430}h1{color:#0b2a3f}h2{color:#0f5a7a;border-bottom:1px solid #cbd5e1;padding-bottom:4px;margin-top:28px}")
         .Append("table{border-collapse:collapse;width:100%;margin:8px 0}th,td{border:1px solid #cbd5e1;padding:5px 8px;text-align:left;vertical-align:top;font-size:13px}th{background:#eef2f7}")
         .Append(".warn{background:#fff7ed;border:1px solid #fdba74;padding:8px 12px;margin:12px 0}.note{color:#475569;font-size:12px}</style></head><body>");
        o.Append("<h1>").Append(H(r.Title)).Append("</h1>");
        o.Append("<p>").Append(H(r.Domain.Length > 0 ? r.Domain + " - " : "")).Append(H(r.Period))
         .Append("<br><span class=\"note\">Prepared ").Append(r.GeneratedUtc.ToString("yyyy-MM-dd HH:mm"))
         .Append(" UTC by ").Append(H(r.PreparedBy)).Append(" with DomainTrail ").Append(H(r.ToolVersion)).Append("</span></p>");

        if (r.Warnings.Count > 0)
        {
            o.Append("<div class=\"warn\"><b>This report is not complete:</b><ul>");
            foreach (var w in r.Warnings) o.Append("<li>").Append(H(w)).Append("</li>");
            o.Append("</ul></div>");
        }

        o.Append("<p class=\"note\">").Append(H(r.Disclaimer)).Append("</p>");

        foreach (var t in r.Tables)
        {
            o.Append("<h2>").Append(H(t.Title)).Append("</h2>");
            // A table without columns shows only its title and note.
            if (t.Columns.Count > 0)
            {
                o.Append("<table><tr>");
                foreach (var c in t.Columns) o.Append("<th>").Append(H(c)).Append("</th>");
                o.Append("</tr>");
                foreach (var row in t.Rows)
                {
                    o.Append("<tr>");
                    foreach (var cell in row) o.Append("<td>").Append(H(cell)).Append("</td>");
                    o.Append("</tr>");
                }
                o.Append("</table>");
            }
            if (t.Note.Length > 0) o.Append("<p class=\"note\">").Append(H(t.Note)).Append("</p>");
        }

        o.Append("<p class=\"note\">Data hash (SHA-256): ").Append(DataHash(r)).Append("</p></body></html>");
        return o.ToString();
    }

    /// <summary>Escaped for CSV and neutralized against spreadsheet formula injection; negative numbers stay numbers.</summary>
    public static string CsvCell(string value)
    {
        var v = value ?? "";
        // A leading =, +, @, tab or CR gets a quote prefix so spreadsheets show it as text rather
        // than run it. A leading '-' is only prefixed when the whole cell is not a number: "-12"
        // stays a number, "-cmd" and "-1+2" get the prefix, and a lone "-" is left as is.
        if (v.Length > 0 && (v[0] is '=' or '+' or '@' or '\t' or '\r' || (v[0] == '-' && v.Length > 1 && !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))))
            v = "'" + v;
        // Every cell is quoted and inner quotes are doubled, so commas, quotes and line breaks
        // stay inside the one cell.
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    public static string Csv(Report r)
    {
        var o = new StringBuilder();
        o.AppendLine(CsvCell(r.Title) + "," + CsvCell(r.Period) + "," + CsvCell($"Prepared {r.GeneratedUtc:yyyy-MM-dd HH:mm} UTC"));
        foreach (var w in r.Warnings) o.AppendLine(CsvCell("INCOMPLETE") + "," + CsvCell(w));
        o.AppendLine(CsvCell(r.Disclaimer));
        foreach (var t in r.Tables)
        {
            o.AppendLine();
            o.AppendLine(CsvCell(t.Title));
            if (t.Columns.Count > 0) o.AppendLine(string.Join(",", t.Columns.Select(CsvCell)));
            foreach (var row in t.Rows) o.AppendLine(string.Join(",", row.Select(CsvCell)));
            if (t.Note.Length > 0) o.AppendLine(CsvCell(t.Note));
        }
        return o.ToString();
    }

    /// <summary>Ties fonts to the host exactly once per process; only reachable from PDF rendering.</summary>
    private static void EnsureFonts()
    {
        // The lock stops two first PDFs running at once from both writing the process-wide font
        // setting.
        lock (FontGate)
        {
            // The flag is only set when the setting took, or when a resolver was already present.
            // Any other exception propagates with the flag still false, so the next PDF tries
            // again.
            if (_fontsConfigured) return;
            try
            {
                GlobalFontSettings.FontResolver = new PdfSharpCore.Utils.FontResolver();
            }
            catch (InvalidOperationException) when (GlobalFontSettings.FontResolver != null)
            {
                // A resolver is already in place (the host or library set it first); leave it.
            }
            _fontsConfigured = true;
        }
    }

    public static byte[] Pdf(Report r)
    {
        EnsureFonts();

        var doc = new Document();
        doc.Info.Title = r.Title;
        doc.Info.Author = "DomainTrail";
        doc.Styles["Normal"].Font.Name = "Arial";
        doc.Styles["Normal"].Font.Size = 8;
        var section = doc.AddSection();
        section.PageSetup.Orientation = Orientation.Landscape; // reports are wide; DC/time/events need the space
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.5);
        // The footer carries a 16-character prefix of the hash; the full value is in the stamp at
        // the end.
        var footer = section.Footers.Primary.AddParagraph("DomainTrail report - data hash " + DataHash(r)[..16] + "... - page ");
        footer.Format.Font.Size = 7;
        footer.AddPageField();

        var title = section.AddParagraph(r.Title);
        title.Format.Font.Size = 17;
        title.Format.Font.Bold = true;
        title.Format.Font.Color = Colors.DarkBlue;
        section.AddParagraph($"{(r.Domain.Length > 0 ? r.Domain + " - " : "")}{r.Period}. Prepared {r.GeneratedUtc:yyyy-MM-dd HH:mm} UTC by {r.PreparedBy} with DomainTrail {r.ToolVersion}.");

        if (r.Warnings.Count > 0)
        {
            var w = section.AddParagraph("This report is not complete:");
            w.Format.Font.Bold = true;
            w.Format.SpaceBefore = 6;
            w.Format.Font.Color = Colors.DarkRed;
            foreach (var line in r.Warnings) section.AddParagraph("  - " + line);
        }

        var note = section.AddParagraph(r.Disclaimer);
        note.Format.Font.Italic = true;
        note.Format.SpaceBefore = 6;
        note.Format.SpaceAfter = 6;

        foreach (var t in r.Tables)
        {
            var h = section.AddParagraph(t.Title);
            h.Format.Font.Size = 11;
            h.Format.Font.Bold = true;
            h.Format.SpaceBefore = 10;
            h.Format.KeepWithNext = true;

            if (t.Columns.Count > 0)
            {
                // Proportional column widths from content (capped) so "Why" gets room while ids stay narrow.
                var widths = t.Columns.Select((c, i) =>
                    Math.Clamp(Math.Max(c.Length, t.Rows.Take(200).Select(r => i < r.Length ? Math.Min(r[i].Length, 60) : 0).DefaultIfEmpty(0).Max()), 6, 60)).ToArray();
                var total = widths.Sum();
                var table = section.AddTable();
                table.Borders.Width = 0.4;
                table.Borders.Color = Colors.LightGray;
                // A4 landscape is 29.7 cm, less 2 x 1.5 cm margins, giving 26.7 cm; 26.5 leaves a
                // little slack. For example, weights 6 and 60 give 2.41 cm and 24.09 cm.
                foreach (var wi in widths) table.AddColumn(Unit.FromCentimeter(26.5 * wi / total));
                var header = table.AddRow();
                header.Shading.Color = Colors.LightGray;
                header.Format.Font.Bold = true;
                header.HeadingFormat = true; // headers repeat across PDF page breaks
                for (var ci = 0; ci < t.Columns.Count; ci++) header.Cells[ci].AddParagraph(t.Columns[ci]);
                // Only the painted rows are capped; the hash in the footer and stamp still covers
                // every row.
                foreach (var row in t.Rows.Take(MaxPdfRowsPerTable))
                {
                    var tr = table.AddRow();
                    // Short rows are padded with empty cells, and cells beyond the column count
                    // are dropped.
                    for (var ci = 0; ci < t.Columns.Count; ci++) tr.Cells[ci].AddParagraph(ci < row.Length ? row[ci] : "");
                }
                if (t.Rows.Count > MaxPdfRowsPerTable)
                    section.AddParagraph($"... and {t.Rows.Count - MaxPdfRowsPerTable} more rows (use the CSV export for the full list).");
            }

            if (t.Note.Length > 0)
            {
                var tn = section.AddParagraph(t.Note);
                tn.Format.Font.Italic = true;
                tn.Format.SpaceBefore = 3;
            }
        }

        var stamp = section.AddParagraph("Data hash (SHA-256) of the report data: " + DataHash(r));
        stamp.Format.SpaceBefore = 10;
        stamp.Format.Font.Size = 7;

        var renderer = new PdfDocumentRenderer { Document = doc };
        renderer.RenderDocument();
        using var ms = new MemoryStream();
        renderer.PdfDocument.Save(ms, false);
        return ms.ToArray();
    }
}
