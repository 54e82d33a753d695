/*
 * Builds alerts from new change records and history gaps, one pass per enabled rule. The rules
 * cover privileged group membership changes, users created under a listed privileged OU, Security
 * log clears, audit gaps, and at most one lockout burst. Each Key is a rule prefix plus the record
 * key or gap fields, which the dispatcher's history uses to send an alert once. BurstAlert scans
 * time-sorted lockouts with a sliding window and returns only the first run that qualifies.
 * TestAlert builds an alert whose key changes with every tick.
 */
using DomainTrail.Core.Config;
using DomainTrail.Core.Model;

namespace DomainTrail.Core.Alerts;

/// <summary>
/// Turns change records and history gaps into alerts. Pure: the caller passes in the records and
/// gaps that are new since the last run, so an alert is never repeated.
/// </summary>
public static class AlertEngine {
    /// <param name="lockoutContext">
    /// Records a lockout burst is allowed to draw on, when several changes triggered the run: the
    /// burst is tied to the lockout itself, not to whichever change arrived first.
    /// </param>
    public static List<Alert> Evaluate(IReadOnlyList<ChangeRecord> newRecords, IReadOnlyList<HistoryGap> newGaps,
                                       AlertSettings s, IReadOnlyList<ChangeRecord>? lockoutContext = null) {
        List<Alert> alerts = [];

        if (s.RulePrivilegedGroupChange) {
            foreach (ChangeRecord r in newRecords.Where(r =>
                (r.Kind is ChangeKind.GroupMemberAdded or ChangeKind.GroupMemberRemoved) && r.Privileged)) {
                alerts.Add(new Alert {
                    Rule = AlertRule.PrivilegedGroupChange, Severity = Severity.High, TimeUtc = r.TimeUtc, Dc = r.Dc,
                    Key = "priv:" + r.Key,
                    Title = r.Kind == ChangeKind.GroupMemberAdded
                        ? r.Target + " was added to " + r.Group
                        : r.Target + " was removed from " + r.Group,
                    Body = $"{r.Summary}. Domain controller {r.Dc}, {r.TimeUtc:yyyy-MM-dd HH:mm} UTC. {r.Group} is a privileged group.",
                });
            }
        }

        // Skipped entirely when no privileged OUs are listed. Blank entries are ignored, and a
        // listed value matches case-insensitively anywhere inside the DN, not only as a whole OU
        // component.
        if (s.RuleUserCreatedInPrivilegedOu && s.PrivilegedOus.Count > 0) {
            // Only creations whose Detail contains "class: user", in any letter case, count as
            // user creations.
            foreach (ChangeRecord r in newRecords.Where(r =>
                r.Kind == ChangeKind.DirectoryObjectCreated
                && r.Detail.Contains("class: user", StringComparison.OrdinalIgnoreCase)
                && s.PrivilegedOus.Any(ou => ou.Trim().Length > 0
                    && r.Dn.Contains(ou.Trim(), StringComparison.OrdinalIgnoreCase)))) {
                alerts.Add(new Alert {
                    Rule = AlertRule.UserCreatedInPrivilegedOu, Severity = Severity.High, TimeUtc = r.TimeUtc, Dc = r.Dc,
                    Key = "ou:" + r.Key,
                    Title = "A user was created in a privileged OU: " + DnHelper.FirstRdnValue(r.Dn),
                    Body = $"{r.Actor} created {r.Dn} on {r.Dc}, {r.TimeUtc:yyyy-MM-dd HH:mm} UTC.",
                });
            }
        }

        if (s.RuleAuditLogCleared) {
            foreach (ChangeRecord r in newRecords.Where(r => r.Kind == ChangeKind.AuditLogCleared)) {
                alerts.Add(new Alert {
                    Rule = AlertRule.AuditLogCleared, Severity = Severity.Critical, TimeUtc = r.TimeUtc, Dc = r.Dc,
                    Key = "clear:" + r.Key,
                    Title = "The Security audit log was cleared on " + r.Dc,
                    Body = $"{r.Summary}. {r.TimeUtc:yyyy-MM-dd HH:mm} UTC. History before this point may be missing.",
                });
            }
        }

        // The gap key combines DC, gap kind and start time in round-trip format, so the same gap
        // reported on a later run yields the same key.
        if (s.RuleAuditGap) {
            foreach (HistoryGap g in newGaps) {
                alerts.Add(new Alert {
                    Rule = AlertRule.AuditGap, Severity = Severity.High, TimeUtc = g.DetectedUtc, Dc = g.Dc,
                    Key = $"gap:{g.Dc}|{g.Kind}|{g.FromUtc:O}",
                    Title = "Gap in the audit history of " + g.Dc,
                    Body = g.Text,
                });
            }
        }

        if (s.RuleLockoutBurst) {
            // When lockoutContext is given, the burst is judged on those records instead of only
            // the new ones; at most one burst alert comes out per call.
            Alert? burst = BurstAlert(lockoutContext ?? newRecords, s);
            if (burst != null) alerts.Add(burst);
        }

        return alerts;
    }

    /// <summary>
    /// The first run of lockouts that reaches the threshold within the window. The key is the start
    /// of that run rounded down to 30 minutes.
    /// </summary>
    public static Alert? BurstAlert(IReadOnlyList<ChangeRecord> records, AlertSettings s) {
        // The threshold is at least 2 and the window at least one minute, so a setting of 0 or 1
        // cannot turn a single lockout into a burst.
        int threshold = Math.Max(2, s.LockoutBurstCount);
        TimeSpan window = TimeSpan.FromMinutes(Math.Max(1, s.LockoutBurstMinutes));
        List<ChangeRecord> locks = records.Where(r => r.Kind == ChangeKind.UserLockedOut).OrderBy(r => r.TimeUtc).ToList();
        // i runs only while a full run of threshold lockouts starting at i still fits in the list;
        // with 5 lockouts and threshold 3, i goes from 0 to 2.
        for (int i = 0; i + threshold - 1 < locks.Count; i++) {
            // Skips a start whose threshold-th lockout lies outside the window. Example with
            // threshold 3 and 10 minutes, lockouts at 10:00, 10:04, 10:15, 10:18, 10:20: i=0 spans
            // 15 minutes and i=1 spans 14, so both are skipped, while i=2 spans 5 and qualifies.
            if (locks[i + threshold - 1].TimeUtc - locks[i].TimeUtc > window) continue;
            // The group takes every lockout within the window of locks[i], so it can exceed the
            // threshold; in the example it holds 10:15, 10:18 and 10:20.
            List<ChangeRecord> group = locks.Skip(i).TakeWhile(r => r.TimeUtc - locks[i].TimeUtc <= window).ToList();
            IEnumerable<string> top = group
                .GroupBy(r => r.Detail.StartsWith("from ", StringComparison.Ordinal) ? r.Detail[5..] : "unknown")
                .OrderByDescending(g => g.Count()).Take(3).Select(g => $"{g.Key} ({g.Count()})");
            // Rounds the run's start down to a 30-minute boundary, so 10:15 becomes 10:00. Any run
            // starting from 10:00 to 10:29 gets the same key and is therefore sent once.
            DateTime bucket = new(locks[i].TimeUtc.Ticks / TimeSpan.FromMinutes(30).Ticks
                                  * TimeSpan.FromMinutes(30).Ticks, DateTimeKind.Utc);
            // TimeUtc is the last lockout of the group and Dc is the first lockout's controller;
            // the title reports the configured minutes.
            return new Alert {
                Rule = AlertRule.LockoutBurst, Severity = Severity.Medium, TimeUtc = group[^1].TimeUtc,
                Dc = group[0].Dc, Key = "burst:" + bucket.ToString("O"),
                Title = $"{group.Count} accounts were locked out within {s.LockoutBurstMinutes} minutes",
                Body = $"{group.Count} lockouts between {group[0].TimeUtc:HH:mm} and {group[^1].TimeUtc:HH:mm} UTC. "
                       + "Top sources: " + string.Join(", ", top) + ". "
                       + "A burst of lockouts from one computer is often a service with an old password; "
                       + "from many computers it can be a password-guessing attempt.",
            };
        }
        return null;
    }

    /// <summary>
    /// The key contains the tick count, so every test alert is distinct.
    /// </summary>
    public static Alert TestAlert(DateTime nowUtc) => new() {
        Rule = AlertRule.Test, Severity = Severity.Info, TimeUtc = nowUtc,
        Key = "test:" + nowUtc.Ticks,
        Title = "DomainTrail test alert",
        Body = "If you can read this, alerts from DomainTrail reach this place.",
    };
}
