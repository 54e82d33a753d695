using System.Reflection;
using Serilog;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Sinks.AutoTicket;

namespace DomainTrail.Core.Logging;

/// <summary>
/// Adds an AutoTicket sink to a Serilog logger when an ingest key is available.
/// The sink is what turns an ERROR log event into a trouble ticket; without a
/// key the logger keeps logging locally and sends nothing.
/// </summary>
public static class AutoTicketLogging
{
    /// <summary>Environment variable an ingest key can be supplied in.</summary>
    public const string KeyEnvironmentVariable = "DOMAINTRAIL_AUTOTICKET_KEY";

    /// <summary>
    /// Assembly metadata key the installed build's ingest key is stamped under
    /// (AssemblyMetadata "AutoTicketIngestKey").
    /// </summary>
    public const string KeyMetadataName = "AutoTicketIngestKey";

    /// <summary>Environment reported with every ticket.</summary>
    public const string EnvironmentName = "customer";

    /// <summary>Ingest-key prefix. A key without it counts as "no key set".</summary>
    internal const string KeyPrefix = "at_";

    /// <summary>
    /// Adds the AutoTicket sink when the embedded ingest key is present. Every
    /// failure inside is caught, so a sink fault can never block file logging.
    /// </summary>
    public static LoggerConfiguration AddAutoTicket(this LoggerConfiguration configuration,
        string appName, string appVersion)
    {
        try
        {
            // Reading the key from assembly metadata sits inside this catch, so a reflection
            // failure cannot stop file logging.
            _ = AddAutoTicket(configuration, appName, appVersion, EmbeddedKey(), TestKeyOverride(),
                extraOptions: null, out _);
        }
        catch (Exception ex)
        {
            Report(ex);
        }

        // The same configuration is returned for chaining, whether or not the sink was added.
        return configuration;
    }

    /// <summary>
    /// Adds the sink from the supplied keys, for tests that need to drive the
    /// real Serilog sink without depending on assembly metadata.
    /// </summary>
    public static LoggerConfiguration AddAutoTicket(
        LoggerConfiguration configuration,
        string appName,
        string appVersion,
        string? embeddedKey,
        string? environmentKey,
        Action<AutoTicketSinkOptions>? extraOptions,
        out bool added)
    {
        added = false;

        try
        {
            var key = ResolveKey(embeddedKey, environmentKey);
            if (key is null)
            {
                // With no usable key nothing is added and added stays false.
                return configuration;
            }

            // Only Error and higher events reach the sink.
            configuration.WriteTo.AutoTicket(key, options =>
            {
                options.AppName = appName;
                options.AppVersion = appVersion;
                options.Environment = EnvironmentName;

                // Tickets carry no log properties.
                options.IncludeProperties = false;

                // Runs last, so a test can override any default set above.
                extraOptions?.Invoke(options);
            }, LogEventLevel.Error);

            // Set only after WriteTo has succeeded.
            added = true;
        }
        catch (Exception ex)
        {
            added = false;
            Report(ex);
        }

        return configuration;
    }

    /// <summary>No override key is read; always null.</summary>
    public static string? TestKeyOverride()
    {
        return null;
    }

    /// <summary>
    /// The ingest key to log against, or null for "ship nothing": the
    /// environment key first, else the embedded key, each only when it is a
    /// well-formed key. Pure for tests; no environment read.
    /// </summary>
    public static string? ResolveKey(string? embeddedKey, string? environmentKey)
    {
        // A valid environment key wins over the embedded key. An invalid one falls through to the
        // embedded key.
        return Normalize(environmentKey) ?? Normalize(embeddedKey);
    }

    /// <summary>Trimmed key, or null unless it carries the key prefix.</summary>
    public static string? Normalize(string? key)
    {
        var k = key?.Trim();
        // The prefix check is case-sensitive. Length > 3 rejects a bare "at_" and accepts "at_x".
        return k is not null && k.Length > 3 && k.StartsWith(KeyPrefix, StringComparison.Ordinal) ? k : null;
    }

    /// <summary>
    /// The tool's version as major.minor.build of the entry assembly's version.
    /// </summary>
    public static string CurrentVersion() =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The key stamped into this assembly's metadata, or null when there is none.
    /// </summary>
    public static string? EmbeddedKey() => Assembly.GetExecutingAssembly()
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => string.Equals(a.Key, KeyMetadataName, StringComparison.Ordinal))
        ?.Value;

    private static void Report(Exception ex)
    {
        try
        {
            // Only the exception type name is written, never its message.
            SelfLog.WriteLine("DomainTrail: AutoTicket error reports are off ({0})", ex.GetType().Name);
        }
        catch
        {
            // The report path must never throw either.
        }
    }
}
