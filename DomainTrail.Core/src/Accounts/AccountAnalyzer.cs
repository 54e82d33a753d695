using System.DirectoryServices;

namespace DomainTrail.Core.Accounts;

// One AD user account, as the account sweep reads it. Enabled comes from userAccountControl (bit 0x2).
// LastLogonUtc comes from lastLogonTimestamp, which AD replicates between domain controllers only every
// nine to fourteen days, so it is too coarse for "logged on today" but fine for "not logged on this
// month".
public sealed class AdAccount
{
    public string SamAccountName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Dn { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public DateTime? LastLogonUtc { get; set; }
    public DateTime? WhenCreatedUtc { get; set; }
    public bool PasswordNeverExpires { get; set; }
}

public sealed record StaleAccount(AdAccount Account, int? DaysSinceLogon, string Reason);

// Pure account analysis, separated from the LDAP enumeration so it is unit-testable with fake data.
public static class AccountAnalyzer
{
    public const string LagNote =
        "lastLogonTimestamp is replicated between domain controllers only every 9 to 14 days, so a logon in the last two weeks may not show yet.";

    public const int UacAccountDisable = 0x0002;
    public const int UacDontExpirePassword = 0x10000;

    // An enabled account with no logon within staleDays, worst first. An account that has never logged on
    // since it was created more than staleDays ago counts, and is listed separately in the reason.
    public static List<StaleAccount> Stale(IEnumerable<AdAccount> accounts, int staleDays, DateTime nowUtc)
    {
        // Zero or negative staleDays is treated as 1, so the cutoff is always at least a day
        // before nowUtc.
        var cutoff = nowUtc.AddDays(-Math.Max(1, staleDays));
        var result = new List<StaleAccount>();
        foreach (var a in accounts.Where(a => a.Enabled))
        {
            // An enabled account with neither a logon nor a creation time is never listed.
            if (a.LastLogonUtc is { } ll)
            {
                // Only logons strictly older than the cutoff count; days are truncated, so 90.9
                // days reports 90.
                if (ll < cutoff) result.Add(new StaleAccount(a, (int)(nowUtc - ll).TotalDays, $"last logon {ll:yyyy-MM-dd}"));
            }
            else if (a.WhenCreatedUtc is { } created)
            {
                if (created < cutoff) result.Add(new StaleAccount(a, null, $"never logged on, created {created:yyyy-MM-dd}"));
            }
        }
        // Never-logged-on entries have no day count and sort first as int.MaxValue; ties go by
        // name, ignoring case.
        return result.OrderByDescending(s => s.DaysSinceLogon ?? int.MaxValue).ThenBy(s => s.Account.SamAccountName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Enabled accounts exempt from the password-expiry policy. A standing exemption nobody reviews is a
    // recurring audit finding, so the owner should see the list rather than notice a single alert.
    public static List<AdAccount> PasswordNeverExpires(IEnumerable<AdAccount> accounts) =>
        accounts.Where(a => a.Enabled && a.PasswordNeverExpires)
                .OrderBy(a => a.SamAccountName, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// A uac of 0 reads as enabled with no expiry exemption; a lastLogonFileTime of 0 or less means
    /// no logon recorded.
    /// </summary>
    public static AdAccount FromAttributes(string sam, string display, string dn, int uac, long lastLogonFileTime, DateTime? created)
    {
        return new AdAccount
        {
            SamAccountName = sam, DisplayName = display, Dn = dn,
            Enabled = (uac & UacAccountDisable) == 0,
            PasswordNeverExpires = (uac & UacDontExpirePassword) != 0,
            LastLogonUtc = lastLogonFileTime > 0 ? DateTime.FromFileTimeUtc(lastLogonFileTime) : null,
            WhenCreatedUtc = created,
        };
    }
}

// LDAP enumeration of every user account on a DC. Reads, never writes; logs on with the stored
// other-account credential when one is configured.
public interface IAccountSource
{
    List<AdAccount> Load(Config.DcConfig dc, string? password);
}

public sealed class LdapAccountSource : IAccountSource
{
    public List<AdAccount> Load(Config.DcConfig dc, string? password)
    {
        // The stored credential is used only when UseOtherAccount is set and User is non-empty; a
        // null password is sent as empty.
        using var root = dc.UseOtherAccount && dc.User.Length > 0
            ? new DirectoryEntry("LDAP://" + dc.Name, dc.User, password ?? "", AuthenticationTypes.Secure)
            : new DirectoryEntry("LDAP://" + dc.Name);
        // PageSize turns on paged results so large directories return every user; SizeLimit 0 sets
        // no client-side cap.
        using var searcher = new DirectorySearcher(root)
        {
            Filter = "(&(objectCategory=person)(objectClass=user))",
            PageSize = 1000,
            SizeLimit = 0,
            ClientTimeout = TimeSpan.FromMinutes(2),
        };
        searcher.PropertiesToLoad.AddRange(new[] { "sAMAccountName", "displayName", "distinguishedName", "userAccountControl", "lastLogonTimestamp", "whenCreated" });
        var list = new List<AdAccount>();
        using var results = searcher.FindAll();
        foreach (SearchResult r in results)
        {
            // A missing attribute yields an empty string here, and 0 from L and I, never an
            // exception.
            string S(string n) => r.Properties[n].Count > 0 ? r.Properties[n][0]?.ToString() ?? "" : "";
            long L(string n) => r.Properties[n].Count > 0 && r.Properties[n][0] is long l ? l : 0L;
            int I(string n) => r.Properties[n].Count > 0 && r.Properties[n][0] is int v ? v : 0;
            // A missing or non-DateTime whenCreated yields null, so the account can't be listed as
            // never logged on.
            DateTime? CreatedWhen() { var v = r.Properties["whenCreated"].Count > 0 ? r.Properties["whenCreated"][0] : null; return v is DateTime dt ? dt.ToUniversalTime() : null; }
            list.Add(AccountAnalyzer.FromAttributes(S("sAMAccountName"), S("displayName"), S("distinguishedName"), I("userAccountControl"), L("lastLogonTimestamp"), CreatedWhen()));
        }
        return list;
    }
}
