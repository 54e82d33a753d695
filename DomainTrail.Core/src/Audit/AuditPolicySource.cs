using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using DomainTrail.Core.Collector;
using DomainTrail.Core.Config;

namespace DomainTrail.Core.Audit;

/// <summary>
/// Reading the advanced audit policy. Two places, in this order:
///   1. auditpol /get /category:* /r, locally, or in a remote domain controller over PowerShell remoting.
///      This is what the domain controller actually applies: it answers both for this DC and for any other,
///      and it needs administrator rights on that domain controller. Remote runs when DomainTrail runs as an
///      administrator of the DC; in a service credential it will be refused and the fallback takes over.
///   2. Default Domain Controllers Policy in SYSVOL, when auditpol cannot be reached. This is what that GPO
///      *configures*. It is not the same thing as the effective policy of the DC: an advanced audit policy
///      set through any other GPO, or through local security policy, is invisible to this read.
/// </summary>
public sealed partial class AuditPolicySource : IAuditPolicySource {
    public const string DefaultDcPolicyGuid = "{6AC1786C-016F-11D2-945F-00C04fB984F9}";

    public const string SysvolLimits =
        "Read from the Default Domain Controllers Policy in SYSVOL: this is what that policy configures, not proof of what this DC applies. Another policy linked to the Domain Controllers OU, the local policy or the old basic audit policy can differ. For the effective setting run auditpol /get /category:* on the DC, or run DomainTrail on the DC / as a local administrator of it.";

    public const string AuditpolLimits =
        "Read with auditpol: the effective policy of the domain controller at the time of the check. English output is expected; other languages show as Unknown.";

    /// <summary>Domain controller names go on a command line and into a SYSVOL path.</summary>
    public static bool IsSafeHostName(string name)
        => name != null && HostName().IsMatch(name.Trim());

    /// <summary>
    /// Must start with a letter or digit, so a name can never begin with a dash and be taken as an
    /// option. Spaces, quotes and backslashes are rejected. Total length is 1 to 253 characters.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9.\-]{0,252}$")]
    private static partial Regex HostName();

    /// <summary>UNC path to the audit.csv of the Default Domain Controllers Policy on a domain controller.</summary>
    public static string SysvolPath(string dc, string domain)
        => $@"\\{dc.Trim()}\SYSVOL\{domain.Trim()}\Policies\{DefaultDcPolicyGuid}\Machine\Microsoft\Windows NT\Audit\audit.csv";

    /// <summary>
    /// Tries auditpol first and SYSVOL second, and returns the first source that answers. If none
    /// answers, the settings are empty and every reason is given.
    /// </summary>
    public AuditPolicyRead Read(DcConfig dc, string domainDnsName) {
        // The name is pasted into a PowerShell command and a UNC path below, so nothing may run
        // before this check.
        if (!IsSafeHostName(dc.Name))
            return new AuditPolicyRead("", "", false, new Dictionary<string, AuditSetting>(),
                "The domain controller name is not a plain host name.");

        List<string> reasons = [];

        if (EventLogSource.IsLocal(dc.Name)) {
            // /r asks auditpol for report (CSV) output, which AuditPolicyParser reads.
            string? output = RunAuditpol("auditpol.exe", "/get /category:* /r", out string error);
            if (output != null)
                return new AuditPolicyRead("auditpol on this domain controller", AuditpolLimits, true, AuditPolicyParser.Parse(output), "");
            reasons.Add(error);
        } else {
            string? output = RunAuditpol("powershell.exe",
                "-NoProfile -NonInteractive -Command \"Invoke-Command -ComputerName " + dc.Name.Trim()
                + " -ScriptBlock { auditpol /get /category:* /r }\"", out string error);
            // A remote run that exits 0 but yields no settings counts as a failure, so SYSVOL is
            // still tried.
            if (output != null && AuditPolicyParser.Parse(output).Count > 0)
                return new AuditPolicyRead("auditpol over PowerShell remoting", AuditpolLimits, true, AuditPolicyParser.Parse(output), "");
            reasons.Add(output == null ? error : "auditpol returned nothing");
        }

        // The domain name also goes into the UNC path, so it gets the same check. An empty name
        // skips SYSVOL.
        if (domainDnsName.Length > 0 && IsSafeHostName(domainDnsName)) {
            try {
                string path = SysvolPath(dc.Name, domainDnsName);
                if (File.Exists(path))
                    return new AuditPolicyRead("Default Domain Controllers Policy in SYSVOL", SysvolLimits,
                        false, AuditPolicyParser.Parse(File.ReadAllText(path)), "");
                reasons.Add("audit.csv not found in the Default Domain Controllers Policy (advanced audit policy may be set in another policy, or not at all).");
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                reasons.Add("SYSVOL could not be read: " + CollectionEngine.ErrorText(e));
            }
        } else {
            reasons.Add("No domain name is set, so SYSVOL was not tried.");
        }

        // Empty reasons are dropped so the joined text has no blank pieces.
        return new AuditPolicyRead("", "", false, new Dictionary<string, AuditSetting>(),
            "The audit policy could not be read. " + string.Join(" ", reasons.Where(r => r.Length > 0)));
    }

    /// <summary>Runs auditpol with a 20 second cap.</summary>
    private static string? RunAuditpol(string exe, string args, out string error) {
        error = "";
        try {
            ProcessStartInfo info = new() {
                FileName = exe,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using Process p = Process.Start(info)!;
            // Both pipes are drained before waiting. Otherwise a full pipe could stall the child
            // until the 20 second cap. Stderr is read only to keep its pipe flowing.
            Task<string> output = p.StandardOutput.ReadToEndAsync();
            Task _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(20_000)) {
                // The process may exit between the wait and the kill, and Kill then throws.
                try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                error = "auditpol did not answer in 20 seconds.";
                return null;
            }
            // Local and remote failures both end up here, so the message names both rights and
            // WinRM.
            if (p.ExitCode != 0) {
                error = "auditpol failed (needs administrator rights on the domain controller; remote needs WinRM).";
                return null;
            }
            // Safe to block: stdout ends once the process has exited.
            return output.Result;
        } catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) {
            error = "auditpol could not be started.";
            return null;
        }
    }
}
