using System.Text.Json;
using DomainTrail.Core.Config;

namespace DomainTrail.Core.Alerts;

/// <summary>Keys of alerts that have already gone out, with the time they were claimed. Entries older than 14 days are dropped.</summary>
public sealed class AlertHistory {
    private readonly string _path;
    private readonly object _gate = new();

    public AlertHistory(string? path = null)
        => _path = path ?? Path.Combine(Paths.Root, "alerts-sent.json");

    /// <summary>Claims the alert and reports whether this call is the first to claim it.</summary>
    public bool TryClaim(string key, DateTime nowUtc) {
        lock (_gate) {
            Dictionary<string, DateTime> sent = Load();
            // Keys older than 14 days are pruned, after which the same key can be claimed again.
            foreach (string old in sent.Where(kv => nowUtc - kv.Value > TimeSpan.FromDays(14)).Select(kv => kv.Key).ToList())
                sent.Remove(old);
            if (sent.ContainsKey(key)) return false;
            sent[key] = nowUtc;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The file is written to a temp file and then moved, so an interrupted write
                // leaves the previous file whole.
                File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(sent));
                File.Move(_path + ".tmp", _path, overwrite: true);
            } catch (IOException) {
                // A claim that cannot be stored is a claim that goes out: losing the record is the
                // lesser failure, and the alert itself must still be delivered.
            }
            return true;
        }
    }

    private Dictionary<string, DateTime> Load() {
        try {
            return !File.Exists(_path)
                ? new Dictionary<string, DateTime>()
                : JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(_path)) ?? new();
        } catch (Exception e) when (e is JsonException or IOException) {
            // An unreadable or corrupt file counts as empty, so alerts already sent can be claimed
            // again.
            return new Dictionary<string, DateTime>();
        }
    }
}
