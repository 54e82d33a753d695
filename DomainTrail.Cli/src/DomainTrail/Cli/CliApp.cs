/*
 * Parses the first argument as a command, runs the collect, report, check-audit or license
 * handler, and returns a process exit code. The codes are 0 for success, 1 when a domain
 * controller failed or an audit finding is bad, and 2 for usage errors and refusals. RunAsync
 * builds a Ctx record holding the data root, one fixed current time and both writers, which the
 * handlers share to find settings, credentials and the event-store folder. Open loads the settings
 * and an EventStore, switching to sample settings and a separate DemoData folder when --demo is
 * given. Any ArgumentException escaping a handler, such as one from Option or the --type switch,
 * is printed with the usage text and gives exit 2.
 */
using System.Linq;
using DomainTrail.Core.Accounts;
using DomainTrail.Core.Alerts;
using DomainTrail.Core.Audit;
using DomainTrail.Core.Collector;
using DomainTrail.Core.Config;
using DomainTrail.Core.Demo;
using DomainTrail.Core.Licensing;
using DomainTrail.Core.Model;
using DomainTrail.Core.Reporting;
using DomainTrail.Core.Store;

namespace DomainTrail.Cli;

/// <summary>
/// The command-line side of DomainTrail: the same collector, report engine and licensing core as the GUI,
/// so a collection run needs no window.
/// </summary>
public static class CliApp
{
    /// <summary>
    /// Printed on help and after every usage error; the exit codes and license rules it states are
    /// enforced by the handlers below, so changes must be made in both places.
    /// </summary>
    public const string Usage = """
        DomainTrail command line (read-only: it never changes Active Directory)

          domaintrail-cli collect [--demo]
              Reads the Security event log of every domain controller in the settings (the window's list), stores the new events, delivers alerts
              (Teams, Slack, email need a license or the trial; the tray is the window's). Exit 1 if a domain controller could not be read.
          domaintrail-cli report --type <changes|privileged|passwords|lockouts|stale|logons> [--days 30] [--html <file>] [--csv <file>] [--pdf <file>] [--demo]
              Builds a report from the stored history. --csv and --pdf need a license or the trial. Without a file option the HTML goes to the screen.
          domaintrail-cli check-audit [--demo]
              Tells which audit-policy subcategories do not audit what DomainTrail needs, with the exact fix. Exit 1 when something is not auditing or unknown.
          domaintrail-cli license status
          domaintrail-cli license trial <email>
          domaintrail-cli license activate <key> <email>

        --demo uses made-up sample data instead of a real domain.
        """;

    /// <param name="args">command and its options.</param>
    /// <param name="output">Normal output.</param>
    /// <param name="error">Help and error output.</param>
    /// <param name="ct">Cancellation for the collection run.</param>
    /// <param name="dataRoot">Data folder. null = the real one.</param>
    /// <param name="nowUtc">Injected time for tests.</param>
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error,
        CancellationToken ct = default, string? dataRoot = null, DateTime? nowUtc = null)
    {
        // Only the first argument is checked for help; a help word later in the list is just an
        // ignored extra argument.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            output.WriteLine(Usage);
            // A bare call is treated as misuse (exit 2) so scripts notice it, while an explicit
            // help request succeeds (exit 0).
            return args.Length == 0 ? 2 : 0;
        }

        try
        {
            // Null dataRoot and nowUtc fall back to Paths.Root and the current UTC time; every
            // timestamp in the run uses this single Now, which keeps test output repeatable.
            var ctx = new Ctx(dataRoot ?? Paths.Root, nowUtc ?? DateTime.UtcNow, output, error);
            // Command names match case-insensitively, and args[1..] hands each handler only its
            // options; license gets the raw writers because it needs no data folder.
            return args[0].ToLowerInvariant() switch
            {
                "collect" => await CollectAsync(args[1..], ctx, ct),
                "report" => Report(args[1..], ctx),
                "check-audit" => CheckAudit(args[1..], ctx),
                "license" => await LicenseAsync(args[1..], output, error),
                _ => Fail(error, $"Unknown command '{args[0]}'.")
            };
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException is turned into a usage failure; any other exception
            // propagates to the caller.
            return Fail(error, ex.Message);
        }
    }

    private sealed record Ctx(string Root, DateTime Now, TextWriter Out, TextWriter Err)
    {
        public string SettingsPath => Path.Combine(Root, "settings.json");
        public string CredentialPath => Path.Combine(Root, "credentials.dat");

        public string DataDir(bool demo) => Path.Combine(Root, demo ? "DemoData" : "Data");
    }

    /// <summary>
    /// Returns the argument after the first case-insensitive match of name, or null when the option
    /// is absent. A following argument starting with "--" counts as a missing value, so "--html
    /// --csv out.csv" throws "--html needs a value." and no value can itself begin with "--".
    /// </summary>
    private static string? Option(string[] args, string name)
    {
        var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return null;
        if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
            throw new ArgumentException($"{name} needs a value.");
        return args[i + 1];
    }

    private static bool Flag(string[] args, string name) => args.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Writes the message, a blank line and the usage text, then returns 2; Refuse gives the same
    /// exit code without the usage text.
    /// </summary>
    private static int Fail(TextWriter error, string message)
    {
        error.WriteLine(message);
        error.WriteLine();
        error.WriteLine(Usage);
        return 2;
    }

    /// <summary>
    /// With --demo the real settings file and Data folder are not touched: the DemoData store gets
    /// Clear and then Populate with c.Now, so the sample events are regenerated relative to the
    /// current time on every run.
    /// </summary>
    private static (AppSettings Settings, EventStore Store, bool Demo) Open(string[] args, Ctx c)
    {
        var demo = Flag(args, "--demo");
        AppSettings settings = demo ? DemoData.DemoSettings() : SettingsStore.Load(c.SettingsPath);
        var store = new EventStore(c.DataDir(demo));
        if (demo) { store.Clear(); DemoData.Populate(store, c.Now); }
        return (settings, store, demo);
    }

    /// <summary>
    /// A stored credential is looked up only for controllers set to UseOtherAccount; the value
    /// TryGet returns is used as the password and its out value is discarded.
    /// </summary>
    private static string? Password(DcConfig dc, Ctx c)
        => dc.UseOtherAccount ? CredentialStore.TryGet(dc.CredentialKey, out _, c.CredentialPath) : null;

    // --- commands ----------------------------------------------------------------------------------

    private static async Task<int> CollectAsync(string[] args, Ctx c, CancellationToken ct)
    {
        // Initialize runs before IsPaidEdition is read so that the edition check sees the loaded
        // license state.
        AppLicense.Initialize();
        var (settings, store, demo) = Open(args, c);
        // A demo collect reads no domain; Open has already refilled the demo store, so this only
        // reports its size and returns 0.
        if (demo)
        {
            c.Out.WriteLine($"Demo data written ({store.Count()} sample events). Nothing was read from a domain.");
            return 0;
        }
        if (settings.Dcs.Count == 0)
            return Refuse(c.Err, "No domain controller is set up. Add them in the DomainTrail window first.");
        var paid = AppLicense.IsPaidEdition;
        // A non-null text from DcPlan.Problem stops the run with exit 2 before any controller is
        // read.
        var limit = DcPlan.Problem(DcPlan.Current(), settings.Dcs.Count);
        if (limit != null)
        {
            c.Err.WriteLine(limit);
            return 2;
        }

        var engine = new CollectionEngine(new EventLogSource(), store, () => c.Now);
        var result = engine.Run(settings, paid, dc => Password(dc, c), ct);
        foreach (var r in result.Dcs)
            c.Out.WriteLine(r.Ok
                ? $"{r.Dc}: {r.EventsRead} events read, {r.Added} new{(r.Capped ? " (stopped at the per-run limit; the next run continues)" : "")}"
                : $"{r.Dc}: FAILED - {r.Error}");
        foreach (var gap in result.NewGaps) c.Out.WriteLine($"GAP {gap.Dc}: {gap.Text}");

        // The lockout-burst window is floored at one minute: a setting of 0 queries the last 1
        // minute, and a setting of 10 queries the last 10 minutes of stored events.
        var alerts = AlertEngine.Evaluate(result.NewRecords, result.NewGaps, settings.Alerts,
            store.Query(c.Now.AddMinutes(-Math.Max(1, settings.Alerts.LockoutBurstMinutes)), c.Now));
        if (alerts.Count > 0)
        {
            // The dispatcher is created only when there are alerts; failed deliveries are written
            // to the error stream but do not change the exit code.
            var dispatcher = new AlertDispatcher(new HttpPoster(), new SmtpMailSender(),
                new AlertHistory(Path.Combine(c.Root, "alerts-sent.json")));
            var outcomes = await dispatcher.DeliverAsync(alerts, settings.Alerts, paid,
                key => CredentialStore.TryGet(key, out _, c.CredentialPath),
                a => c.Out.WriteLine($"ALERT {a.Severity}: {a.Title}"), c.Now, ct);
            foreach (var o in outcomes.Where(o => !o.Ok)) c.Err.WriteLine(o.Error);
        }

        // Exit 1 only reflects controllers that could not be read; gaps and alert failures still
        // give 0.
        return result.Dcs.All(d => d.Ok) ? 0 : 1;
    }

    private static int Report(string[] args, Ctx c)
    {
        AppLicense.Initialize();
        // A missing --type becomes an empty string, hits the default arm and throws, which
        // RunAsync turns into exit 2.
        var type = (Option(args, "--type") ?? "").ToLowerInvariant() switch
        {
            "changes" => ReportKind.Changes,
            "privileged" => ReportKind.PrivilegedChanges,
            "passwords" => ReportKind.PasswordResets,
            "lockouts" => ReportKind.Lockouts,
            "stale" => ReportKind.StaleAccounts,
            "logons" => ReportKind.Logons,
            _ => throw new ArgumentException("--type must be changes, privileged, passwords, lockouts, stale or logons.")
        };
        // An absent or non-numeric --days, such as "--days abc", silently falls back to 30; any
        // parsable number is passed on unchanged.
        var days = int.TryParse(Option(args, "--days"), out var d) ? d : 30;
        var htmlPath = Option(args, "--html");
        var csvPath = Option(args, "--csv");
        var pdfPath = Option(args, "--pdf");
        var paid = AppLicense.IsPaidEdition;
        // The export check runs before Open, so a refused CSV or PDF request exits 2 without
        // touching settings or the store.
        if (csvPath != null || pdfPath != null)
            if (!EditionPolicy.CanExportCsvOrPdf(paid))
                return Refuse(c.Err, "CSV and PDF export need a license or the free trial (domaintrail-cli license trial <email>).");

        var (settings, store, demo) = Open(args, c);
        List<AdAccount>? accounts = null;
        // Only the stale-accounts report needs account data, which comes from the demo list or is
        // read through an LdapAccountSource.
        if (type == ReportKind.StaleAccounts)
            accounts = demo ? DemoData.Accounts(c.Now)
                : ReportService.LoadAccounts(settings, new LdapAccountSource(), dc => Password(dc, c));

        // The assembly version is formatted to three parts, such as 2.1.0, or passed as an empty
        // string when the assembly has no version.
        var report = ReportBuilder.Build(type, ReportService.Context(settings, store, paid, c.Now, days,
            typeof(CliApp).Assembly.GetName().Version?.ToString(3) ?? "", accounts));

        if (htmlPath != null) File.WriteAllText(htmlPath, ReportRenderers.Html(report));
        if (csvPath != null) File.WriteAllText(csvPath, ReportRenderers.Csv(report));
        if (pdfPath != null) File.WriteAllBytes(pdfPath, ReportRenderers.Pdf(report));
        // File options can be combined and each writes its own file; the HTML goes to the screen
        // only when no file option was given.
        if (htmlPath == null && csvPath == null && pdfPath == null)
            c.Out.WriteLine(ReportRenderers.Html(report));
        else
            c.Out.WriteLine($"Report written ({report.Tables.Sum(t => t.Rows.Count)} rows" +
                            (report.Warnings.Count > 0 ? $", {report.Warnings.Count} warning(s): the report is NOT complete" : "") + ").");
        return 0;
    }

    private static int CheckAudit(string[] args, Ctx c)
    {
        var (settings, store, demo) = Open(args, c);
        AuditCheckResult result;
        if (demo)
            result = DemoData.Audit(c.Now);
        else
        {
            if (settings.Dcs.Count == 0) return Refuse(c.Err, "No domain controller is set up.");
            result = AuditPolicyChecker.CheckAll(settings, new AuditPolicySource(),
                dc => new EventLogSource().GetLogInfo(dc, Password(dc, c)), c.Now);
            // Only real results are saved, and they go to the Data folder through a new
            // EventStore; demo results are only printed.
            new EventStore(c.DataDir(false)).SaveAudit(result);
        }

        // Counts controller errors plus NotAuditing or Unknown findings. Any of them gives exit 1.
        var bad = 0;
        foreach (var dc in result.Dcs)
        {
            c.Out.WriteLine($"{dc.Dc}  (source: {(dc.Source.Length > 0 ? dc.Source : "none")})");
            // A controller-level error adds one to the bad count, regardless of how many findings
            // that controller has.
            if (dc.Error.Length > 0) { c.Out.WriteLine($"  {dc.Error}"); bad++; }
            foreach (var f in dc.Findings)
            {
                c.Out.WriteLine($"  [{f.Status}] {f.Subcategory}: needs {f.Needed}, now {f.Current}");
                if (f.Fix.Length > 0) c.Out.WriteLine($"      Fix: {f.Fix}");
                if (f.Status is AuditStatus.NotAuditing or AuditStatus.Unknown) bad++;
            }
            if (dc.Limits.Length > 0) c.Out.WriteLine($"  Limits: {dc.Limits}");
        }
        return bad > 0 ? 1 : 0;
    }

    private static async Task<int> LicenseAsync(string[] args, TextWriter output, TextWriter error)
    {
        AppLicense.Initialize();
        // Trial needs exactly one extra argument and activate exactly two; any other count, such
        // as "license trial" without an email, falls to the default and exits 2.
        switch (args.FirstOrDefault()?.ToLowerInvariant())
        {
            case "status":
                output.WriteLine(AppLicense.StatusText());
                output.WriteLine(AppLicense.IsPaidEdition ? "Paid features are on." : EditionPolicy.FreeNote);
                return 0;
            case "trial" when args.Length == 2:
                // Progress messages are streamed to the output; a failure message goes to the
                // error stream with exit 2, and success prints the new license status.
                var (ok, message) = await AppLicense.StartTrialAsync(args[1], s => output.WriteLine(s));
                if (!ok) { error.WriteLine(message); return 2; }
                output.WriteLine(AppLicense.StatusText());
                return 0;
            case "activate" when args.Length == 3:
                var (aok, amessage) = await AppLicense.ActivateAsync(args[1], args[2], s => output.WriteLine(s));
                if (!aok) { error.WriteLine(amessage); return 2; }
                output.WriteLine(AppLicense.StatusText());
                return 0;
            default:
                return Fail(error, "Use: license status | license trial <email> | license activate <key> <email>");
        }
    }

    private static int Refuse(TextWriter error, string message)
    {
        error.WriteLine(message);
        return 2;
    }
}
