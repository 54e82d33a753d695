namespace DomainTrail.Core.Audit;

/// <summary>
/// Reads an exported audit policy (CSV with a header line that holds "Subcategory GUID").
/// Columns of interest:
///   - "Subcategory GUID": braces optional.
///   - "Inclusion Setting": "No Auditing", "Success", "Failure" or "Success and Failure".
///   - "Setting Value": the numeric equivalent (1 success, 2 failure, 3 both), second
///     choice if Inclusion Setting cannot be read.
/// </summary>
public static class AuditPolicyParser
{
    /// <summary>Settings keyed by Subcategory GUID (uppercase, without braces).</summary>
    public static Dictionary<string, AuditSetting> Parse(string? csv)
    {
        // Keys are uppercased by Normalize. The comparer also makes lookups with lowercase GUIDs
        // match.
        var result = new Dictionary<string, AuditSetting>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(csv))
        {
            return result;
        }

        // Dropping \r lets CRLF exports split cleanly. Empty lines are removed, so later indexes
        // count only non-empty lines.
        var lines = csv.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Any lines before the header are skipped.
        var header = lines
            .Select((l, i) => new { Line = l, Index = i })
            .FirstOrDefault(x => x.Line.Contains("Subcategory GUID", StringComparison.OrdinalIgnoreCase));
        if (header is null)
        {
            return result;
        }

        var cols = SplitCsv(header.Line);
        int Col(string name) => cols.FindIndex(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
        var guidCol = Col("Subcategory GUID");
        var inclCol = Col("Inclusion Setting");
        var valCol = Col("Setting Value");
        // Without the GUID column nothing can be keyed. Either of the other two columns may be
        // missing.
        if (guidCol < 0)
        {
            return result;
        }

        for (var i = header.Index + 1; i < lines.Length; i++)
        {
            // Rows may be short or carry extra columns, so these are read by name and
            // guarded by index.
            var fields = SplitCsv(lines[i]);
            // Short rows are skipped rather than read out of range.
            if (fields.Count <= guidCol)
            {
                continue;
            }
            var guid = Normalize(fields[guidCol]);
            if (guid.Length == 0)
            {
                // no GUID in this row
                continue;
            }

            AuditSetting? setting = null;
            // The inclusion text is preferred. The numeric value is used only when the text is
            // absent or unreadable.
            if (inclCol >= 0 && fields.Count > inclCol)
            {
                setting = FromText(fields[inclCol]);
            }
            if (setting is null && valCol >= 0 && fields.Count > valCol
                && int.TryParse(fields[valCol].Trim(), out var val))
            {
                // Bit 1 is success and bit 2 is failure. 3 gives both, and 0 gives "No Auditing".
                setting = new AuditSetting((val & 1) != 0, (val & 2) != 0);
            }
            if (setting is not null)
            {
                // For a duplicate GUID, the later row wins.
                result[guid] = setting.Value;
            }
        }
        return result;
    }

    /// <summary>"No Auditing" / "Success" / "Failure" / "Success and Failure" from whatever text.</summary>
    public static AuditSetting? FromText(string? text)
    {
        var v = (text ?? "").Trim();
        if (v.Length == 0)
        {
            return null;
        }
        // "No Auditing" contains neither word, so without this check it would return null and fall
        // through to Setting Value.
        if (v.Equals("No Auditing", StringComparison.OrdinalIgnoreCase))
        {
            return new AuditSetting(false, false);
        }
        var success = v.Contains("Success", StringComparison.OrdinalIgnoreCase);
        var failure = v.Contains("Failure", StringComparison.OrdinalIgnoreCase);
        // Text with neither word returns null, so the caller can try Setting Value.
        return success || failure ? new AuditSetting(success, failure) : null;
    }

    /// <summary>Braces off, uppercase; empty when the text is not a GUID.</summary>
    public static string Normalize(string? guid)
    {
        // "{0cce9235-69ae-11d9-bed3-505054503030}" becomes "0CCE9235-69AE-11D9-BED3-505054503030".
        var g = (guid ?? "").Trim().Trim('{', '}').ToUpperInvariant();
        return Guid.TryParse(g, out _) ? g : "";
    }

    /// <summary>
    /// RFC 4180 split: a quoted cell may hold commas and "" is an escaped quote.
    /// </summary>
    internal static List<string> SplitCsv(string line)
    {
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                // A doubled quote inside a quoted cell gives one literal quote. The second one is
                // skipped.
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    current.Append(c);
                }
            }
            else if (c == '"')
            {
                // A quote opens quoted mode anywhere in a cell. The quote itself is not kept.
                quoted = true;
            }
            else if (c == ',')
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        // The last cell is always added, so a trailing comma yields a trailing empty cell.
        result.Add(current.ToString());
        return result;
    }
}
