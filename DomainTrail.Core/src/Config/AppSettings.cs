using System.Text.Json;

namespace DomainTrail.Core.Config;

/// <summary>Application settings: the domain, its domain controllers and how collection runs.</summary>
public sealed class AppSettings
{
    public bool IncludeLogons { get; set; }
    public string Domain { get; set; } = "";
    public List<DcConfig> Dcs { get; set; } = new();

    public int CollectEveryMinutes { get; set; } = 15;
    public bool ScheduledCollection { get; set; } = true;

    /// <summary>First collection looks back this many days.</summary>
    public int FirstCollectDays { get; set; } = 7;

    /// <summary>Days of history to keep, subject to the edition.</summary>
    public int RetentionDays { get; set; } = 365;

    /// <summary>Groups in addition to the built-in privileged groups whose membership changes are Critical.</summary>
    public List<string> ExtraPrivilegedGroups { get; set; } = new();

    /// <summary>Days since last logon after which an enabled account counts as stale.</summary>
    public int StaleDays { get; set; } = 90;

    public AlertSettings Alerts { get; set; } = new();
}

/// <summary>Atomic JSON persistence: temp file then rename, so a crash mid-save keeps the old file.</summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AppSettings Load(string? path = null)
    {
        path ??= Paths.SettingsFile;
        try
        {
            // A missing file, or a file holding the JSON literal null, gives default settings.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // A file that cannot be parsed or read is moved aside to ".damaged", replacing an
            // earlier one, and defaults are used. If that move fails too, defaults are still
            // returned.
            try { File.Move(path, path + ".damaged", true); } catch (IOException) { }
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= Paths.SettingsFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file sits next to the target, so the move below is a rename within one
        // directory.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
        File.Move(tmp, path, true);
    }
}
