using System.Text.Json;
using DomainTrail.Core.Audit;
using DomainTrail.Core.Model;

namespace DomainTrail.Core.Store;

/// <summary>
/// The collected history in one folder, kept as JSON files: the records, the gaps, one bookmark
/// per domain controller and the latest audit check. Each file is written to a temp file and
/// then moved, as SettingsStore does, so a crash mid-save keeps the old file.
/// </summary>
public sealed class EventStore
{
    private readonly string _folder;

    public EventStore(string folder) => _folder = folder;

    private string RecordsFile => Path.Combine(_folder, "records.json");
    private string GapsFile => Path.Combine(_folder, "gaps.json");
    private string BookmarksFile => Path.Combine(_folder, "bookmarks.json");
    private string AuditFile => Path.Combine(_folder, "audit.json");

    /// <summary>
    /// Stores the records whose Key is not stored yet and that are not older than notBefore (null:
    /// no bound), and returns them.
    /// </summary>
    public List<ChangeRecord> AppendNew(IEnumerable<ChangeRecord> records, DateTime? notBefore)
    {
        var stored = Load<ChangeRecord>(RecordsFile);
        var keys = new HashSet<string>(stored.Select(r => r.Key));
        var fresh = records.Where(r => (notBefore is null || r.TimeUtc >= notBefore) && keys.Add(r.Key)).ToList();
        if (fresh.Count > 0)
        {
            stored.AddRange(fresh);
            Save(RecordsFile, stored);
        }
        return fresh;
    }

    public List<ChangeRecord> Append(IEnumerable<ChangeRecord> records, DateTime? notBefore) => AppendNew(records, notBefore);

    /// <summary>Records from fromUtc to toUtc, both ends inclusive, oldest first.</summary>
    public List<ChangeRecord> Query(DateTime fromUtc, DateTime toUtc)
        => Load<ChangeRecord>(RecordsFile).Where(r => r.TimeUtc >= fromUtc && r.TimeUtc <= toUtc).OrderBy(r => r.TimeUtc).ToList();

    public int Count() => Load<ChangeRecord>(RecordsFile).Count;

    /// <summary>Drops records older than nowUtc less historyDays.</summary>
    public void Purge(int historyDays, DateTime nowUtc)
    {
        var cutoff = nowUtc.AddDays(-historyDays);
        var stored = Load<ChangeRecord>(RecordsFile);
        if (stored.RemoveAll(r => r.TimeUtc < cutoff) > 0) Save(RecordsFile, stored);
    }

    /// <summary>False when the gap is already stored: same Dc, Kind and FromUtc.</summary>
    public bool AddGap(HistoryGap gap)
    {
        var gaps = Load<HistoryGap>(GapsFile);
        if (gaps.Any(g => g.Dc == gap.Dc && g.Kind == gap.Kind && g.FromUtc == gap.FromUtc)) return false;
        gaps.Add(gap);
        Save(GapsFile, gaps);
        return true;
    }

    /// <summary>Gaps that overlap the period, ends included.</summary>
    public List<HistoryGap> GapsBetween(DateTime fromUtc, DateTime toUtc)
        => Load<HistoryGap>(GapsFile).Where(g => g.ToUtc >= fromUtc && g.FromUtc <= toUtc).OrderBy(g => g.FromUtc).ToList();

    public List<DcBookmark> LoadBookmarks() => Load<DcBookmark>(BookmarksFile);

    /// <summary>The stored bookmark of the DC, its name matched without case, or a new one.</summary>
    public DcBookmark GetBookmark(string dc)
        => LoadBookmarks().FirstOrDefault(b => b.Dc.Equals(dc, StringComparison.OrdinalIgnoreCase)) ?? new DcBookmark { Dc = dc };

    public void SaveBookmark(DcBookmark bookmark)
    {
        var bookmarks = LoadBookmarks();
        bookmarks.RemoveAll(b => b.Dc.Equals(bookmark.Dc, StringComparison.OrdinalIgnoreCase));
        bookmarks.Add(bookmark);
        Save(BookmarksFile, bookmarks);
    }

    /// <summary>Keeps the latest audit check, replacing the one before.</summary>
    public void SaveAudit(AuditCheckResult result) => Save(AuditFile, result);

    public void Clear()
    {
        foreach (var file in new[] { RecordsFile, GapsFile, BookmarksFile, AuditFile }.Where(File.Exists))
            File.Delete(file);
    }

    private static List<T> Load<T>(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path)) ?? new() : new();

    private void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(_folder);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value));
        File.Move(tmp, path, true);
    }
}
