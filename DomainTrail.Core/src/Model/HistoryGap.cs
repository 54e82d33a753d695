using System.Text.Json.Serialization;

namespace DomainTrail.Core.Model;

/// <summary>
/// A hole in the record: a span of time in which changes may be missing.
/// </summary>
public sealed class HistoryGap
{
    /// <summary>Host the gap was seen on.</summary>
    public string Dc { get; set; } = "";
    /// <summary>
    /// Start of the span in which changes may be missing.
    /// </summary>
    public DateTime FromUtc { get; set; }
    /// <summary>
    /// End of the span. DetectedUtc below records when the gap was noticed, not when it happened.
    /// </summary>
    public DateTime ToUtc { get; set; }
    /// <summary>
    /// GapKind is serialized by name on HistoryGap, so renaming a member changes the stored text.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GapKind Kind { get; set; }
    public string Text { get; set; } = "";
    public DateTime DetectedUtc { get; set; }
}

/// <summary>
/// The built-in list of privileged groups, and how to ask whether a change landed
/// in one of them. Names match exactly, never as a substring.
/// </summary>
public static class PrivilegedGroups
{
    public static readonly string[] BuiltIn =
    {
        "Domain Admins", "Enterprise Admins", "Schema Admins", "Administrators",
        "Account Operators", "Backup Operators", "Server Operators", "Print Operators",
        "DnsAdmins", "Group Policy Creator Owners",
    };

    /// <summary>
    /// True when <paramref name="group"/> names one of the privileged groups. Accepts
    /// a plain name, a "DOMAIN\name" reference, or a full DN.
    /// </summary>
    public static bool IsPrivileged(string? group, IEnumerable<string>? extra = null)
    {
        // A null, empty or blank name is never privileged.
        if (string.IsNullOrWhiteSpace(group))
        {
            return false;
        }

        var g = group.Trim();
        // A DN is reduced first: "CN=Domain Admins,CN=Users,DC=x" gives "Domain Admins".
        if (g.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
        {
            g = DnHelper.FirstRdnValue(g);
        }

        // The text after the last backslash is kept: "CORP\Domain Admins" gives "Domain Admins".
        var backslash = g.LastIndexOf('\\');
        if (backslash >= 0)
        {
            g = g[(backslash + 1)..];
        }

        // Exact, case-insensitive comparison. Extra names are added to the built-in list and never
        // replace it. They are compared as given, without trimming.
        return BuiltIn.Concat(extra ?? Array.Empty<string>())
            .Any(p => p.Equals(g, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>Pulls names out of a distinguished name. Pure, so tests never need a directory.</summary>
public static class DnHelper
{
    /// <summary>The value of the first RDN: "CN=Test,OU=Sales,..." becomes "Test".</summary>
    public static string FirstRdnValue(string dn)
    {
        if (string.IsNullOrWhiteSpace(dn))
        {
            return "";
        }

        var s = dn.Trim();
        // Input with no '=' is returned whole, after trimming.
        var eq = s.IndexOf('=');
        if (eq < 0)
        {
            return s;
        }

        var value = new System.Text.StringBuilder();
        for (var i = eq + 1; i < s.Length; i++)
        {
            var c = s[i];
            // An escaped character is taken literally: "CN=Lee\, Ann,OU=x" gives "Lee, Ann". A
            // trailing lone backslash is kept as it is.
            if (c == '\\' && i + 1 < s.Length)
            {
                value.Append(s[i + 1]);
                i++;
            }
            else if (c == ',')
            {
                // The value ends at the first unescaped comma.
                break;
            }
            else
            {
                value.Append(c);
            }
        }

        return value.ToString().Trim();
    }

    /// <summary>"CN=Test,OU=Sales,DC=x" becomes "OU=Sales,DC=x".</summary>
    public static string Parent(string dn)
    {
        if (string.IsNullOrWhiteSpace(dn))
        {
            return "";
        }

        // Escaped characters are skipped so an escaped comma is not taken as the split point. A DN
        // with no unescaped comma has no parent and gives "".
        for (var i = 0; i < dn.Length; i++)
        {
            if (dn[i] == '\\')
            {
                i++;
            }
            else if (dn[i] == ',')
            {
                return dn[(i + 1)..].Trim();
            }
        }

        return "";
    }
}
