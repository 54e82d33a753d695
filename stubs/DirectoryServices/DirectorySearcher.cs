// Stand-in for System.DirectoryServices, which searches a domain controller's directory over LDAP.
// Only what LdapAccountSource uses is here. A domain controller is its folder in STUB_DC_DIR (see
// StubDc.cs), and its directory is <dc>/directory.ldif, as ldifde exports it. The search filter is
// evaluated for real (equality terms under &, without case; a DN value also matches its first RDN
// value, as objectCategory=person does), and values come typed as the directory's schema gives them.
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using DomainTrail.StandIns;

namespace System.DirectoryServices;

[Flags]
internal enum AuthenticationTypes
{
    None = 0,
    Secure = 1,
}

/// <summary>A bind to a directory: "LDAP://dc" names the domain controller.</summary>
internal sealed class DirectoryEntry : IDisposable
{
    public DirectoryEntry(string path) => Path = path;

    /// <summary>The account is only handed on; the stand-in DCs accept any.</summary>
    public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        : this(path) { }

    public string Path { get; }

    public void Dispose() { }
}

internal sealed class DirectorySearcher : IDisposable
{
    private readonly DirectoryEntry _root;

    public DirectorySearcher(DirectoryEntry searchRoot) => _root = searchRoot;

    public string Filter { get; set; } = "(objectClass=*)";
    public int PageSize { get; set; }
    public int SizeLimit { get; set; }
    public TimeSpan ClientTimeout { get; set; }
    public StringCollection PropertiesToLoad { get; } = new();

    public SearchResultCollection FindAll()
    {
        var dc = _root.Path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? _root.Path.Substring(7) : _root.Path;
        var folder = StubDc.Folder(dc.Split('/')[0]);
        var file = folder == null ? null : System.IO.Path.Combine(folder, "directory.ldif");
        if (file == null || !File.Exists(file)) throw new COMException("The server is not operational.");

        var text = Filter.Trim();
        var pos = 0;
        var filter = ParseFilter(text, ref pos);
        if (pos != text.Length) throw new ArgumentException("The search filter is invalid.");
        // Attribute names match without case, as the directory's do.
        var load = new HashSet<string>(PropertiesToLoad.Cast<string>(), StringComparer.OrdinalIgnoreCase);
        var found = Ldif.Read(file).Where(filter)
            .Select(entry => new SearchResult(load.Count == 0 ? entry
                : entry.Where(kv => load.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase)));
        return new SearchResultCollection((SizeLimit > 0 ? found.Take(SizeLimit) : found).ToList());
    }

    /// <summary>"(&amp;(a=x)(b=y))" or "(a=x)", from pos onwards.</summary>
    private static Func<Dictionary<string, List<object>>, bool> ParseFilter(string text, ref int pos)
    {
        if (pos >= text.Length || text[pos] != '(') throw new ArgumentException("The search filter is invalid.");
        pos++;
        Func<Dictionary<string, List<object>>, bool> result;
        if (pos < text.Length && text[pos] == '&')
        {
            pos++;
            var terms = new List<Func<Dictionary<string, List<object>>, bool>>();
            while (pos < text.Length && text[pos] == '(') terms.Add(ParseFilter(text, ref pos));
            result = entry => terms.All(t => t(entry));
        }
        else
        {
            var end = text.IndexOf(')', pos);
            var eq = text.IndexOf('=', pos);
            if (end < 0 || eq < 0 || eq > end) throw new ArgumentException("The search filter is invalid.");
            var name = text.Substring(pos, eq - pos);
            var value = text.Substring(eq + 1, end - eq - 1);
            pos = end;
            result = entry => entry.TryGetValue(name, out var values) && values.Any(v => Equal(Ldif.Text(v), value));
        }
        if (pos >= text.Length || text[pos] != ')') throw new ArgumentException("The search filter is invalid.");
        pos++;
        return result;
    }

    /// <summary>Without case; a DN value also matches its first RDN value.</summary>
    private static bool Equal(string stored, string wanted)
    {
        if (stored.Equals(wanted, StringComparison.OrdinalIgnoreCase)) return true;
        var eq = stored.IndexOf('=');
        var comma = stored.IndexOf(',');
        return eq > 0 && comma > eq && stored.Substring(eq + 1, comma - eq - 1).Equals(wanted, StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose() { }
}

internal sealed class SearchResultCollection : IEnumerable, IDisposable
{
    private readonly List<SearchResult> _results;

    internal SearchResultCollection(List<SearchResult> results) => _results = results;

    public int Count => _results.Count;

    public IEnumerator GetEnumerator() => _results.GetEnumerator();

    public void Dispose() { }
}

internal sealed class SearchResult
{
    internal SearchResult(Dictionary<string, List<object>> entry) => Properties = new ResultPropertyCollection(entry);

    public ResultPropertyCollection Properties { get; }
}

internal sealed class ResultPropertyCollection
{
    private readonly Dictionary<string, List<object>> _entry;

    internal ResultPropertyCollection(Dictionary<string, List<object>> entry) => _entry = entry;

    /// <summary>An attribute the entry lacks gives an empty collection.</summary>
    public ResultPropertyValueCollection this[string name]
        => new(_entry.TryGetValue(name, out var values) ? values : new List<object>());
}

internal sealed class ResultPropertyValueCollection
{
    private readonly List<object> _values;

    internal ResultPropertyValueCollection(List<object> values) => _values = values;

    public int Count => _values.Count;

    public object this[int index] => _values[index];
}

/// <summary>Reads an LDIF export into entries of typed values, keyed by attribute name without case.</summary>
internal static class Ldif
{
    public static List<Dictionary<string, List<object>>> Read(string path)
    {
        var entries = new List<Dictionary<string, List<object>>>();
        Dictionary<string, List<object>>? entry = null;
        foreach (var line in Unfold(File.ReadAllLines(path)))
        {
            if (line.Length == 0) { entry = null; continue; }
            if (line.StartsWith("#", StringComparison.Ordinal)) continue;
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line.Substring(0, colon);
            var value = line.Length > colon + 1 && line[colon + 1] == ':'
                ? Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(colon + 2).Trim()))
                : line.Substring(colon + 1).TrimStart(' ');
            if (name.Equals("dn", StringComparison.OrdinalIgnoreCase))
            {
                entry = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
                entries.Add(entry);
                name = "distinguishedName";
            }
            if (entry == null || name.Equals("changetype", StringComparison.OrdinalIgnoreCase)) continue;
            if (!entry.TryGetValue(name, out var values)) entry[name] = values = new List<object>();
            // The dn line and a distinguishedName line give the same value once.
            var typed = Typed(name, value);
            if (!values.Contains(typed)) values.Add(typed);
        }
        return entries;
    }

    /// <summary>Joins the continuation lines (those that start with one space) to the line before.</summary>
    private static IEnumerable<string> Unfold(string[] lines)
    {
        var current = (StringBuilder?)null;
        foreach (var line in lines)
        {
            if (line.StartsWith(" ", StringComparison.Ordinal) && current != null) { current.Append(line.Substring(1)); continue; }
            if (current != null) yield return current.ToString();
            current = new StringBuilder(line);
        }
        if (current != null) yield return current.ToString();
    }

    /// <summary>As the directory's schema types them: Integer, Large Integer and Generalized Time.</summary>
    private static object Typed(string name, string value)
    {
        switch (name.ToLowerInvariant())
        {
            case "useraccountcontrol":
                return int.Parse(value, CultureInfo.InvariantCulture);
            case "lastlogontimestamp":
                return long.Parse(value, CultureInfo.InvariantCulture);
            case "whencreated":
                return DateTime.ParseExact(value, "yyyyMMddHHmmss.0'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            default:
                return value;
        }
    }

    public static string Text(object value)
        => value is DateTime t ? t.ToString("yyyyMMddHHmmss.0'Z'", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
}
