// Stand-in for the System.Diagnostics.Eventing.Reader API of Windows, which reads a domain
// controller's event log over RPC (Remote Event Log Management). Only what EventLogSource and
// CollectionEngine use is here. A domain controller is its folder in STUB_DC_DIR (see StubDc.cs),
// and its Security log is <dc>/Security.xml: the events as Event Viewer saves them, an <Events> root
// holding <Event> elements. The reader applies "*" or the query EventLogSource.BuildQuery writes.
using System.Globalization;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DomainTrail.StandIns;

namespace System.Diagnostics.Eventing.Reader;

internal enum PathType
{
    LogName = 1,
    FilePath = 2,
}

internal enum SessionAuthentication
{
    Default,
    Negotiate,
    Kerberos,
    Ntlm,
}

internal class EventLogException : Exception
{
    public EventLogException(string message) : base(message) { }
}

internal class EventLogNotFoundException : EventLogException
{
    public EventLogNotFoundException(string message) : base(message) { }
}

internal sealed class EventLogInformation
{
    public long? OldestRecordNumber { get; internal set; }
    public long? RecordCount { get; internal set; }
}

/// <summary>A connection to one domain controller's event logs.</summary>
internal sealed class EventLogSession : IDisposable
{
    private readonly string _computer;

    public EventLogSession() : this("localhost") { }

    public EventLogSession(string path) => _computer = path;

    /// <summary>The account is only handed on; the stand-in DCs accept any.</summary>
    public EventLogSession(string path, string? domain, string user, SecureString password, SessionAuthentication logOnType)
        : this(path) { }

    public EventLogInformation GetLogInformation(string logName, PathType pathType)
    {
        var events = ReadLog(logName);
        return new EventLogInformation
        {
            OldestRecordNumber = events.Count > 0 ? events.Min(e => e.RecordId) : null,
            RecordCount = events.Count,
        };
    }

    /// <summary>Every event of the log, in record order.</summary>
    internal List<EventRecord> ReadLog(string logName)
    {
        var folder = StubDc.Folder(_computer)
                     ?? throw new EventLogException("The RPC server is unavailable.");
        var file = Path.Combine(folder, logName + ".xml");
        if (!File.Exists(file)) throw new EventLogNotFoundException("The specified channel could not be found.");
        return XDocument.Load(file).Root!.Elements().Where(e => e.Name.LocalName == "Event")
            .Select(e => new EventRecord(e)).OrderBy(e => e.RecordId).ToList();
    }

    public void Dispose() { }
}

internal sealed class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        Query = query;
    }

    public string Path { get; }
    public string Query { get; }
    public EventLogSession Session { get; set; } = new();
}

internal sealed class EventLogReader : IDisposable
{
    private static readonly Regex BuiltQuery = new(
        @"^\*\[System\[\((?<ids>EventID=\d+(?: or EventID=\d+)*)\) and EventRecordID > (?<after>\d+) and TimeCreated\[@SystemTime>='(?<since>[^']+)'\]\]\]$");

    private readonly Queue<EventRecord> _events;

    public EventLogReader(EventLogQuery query)
    {
        var matches = Compile(query.Query);
        _events = new Queue<EventRecord>(query.Session.ReadLog(query.Path).Where(matches));
    }

    /// <summary>The next event in record order, or null after the last.</summary>
    public EventRecord? ReadEvent() => _events.Count > 0 ? _events.Dequeue() : null;

    private static Func<EventRecord, bool> Compile(string query)
    {
        if (query.Trim() == "*") return _ => true;
        var m = BuiltQuery.Match(query.Trim());
        if (!m.Success) throw new EventLogException("The specified query is invalid.");
        var ids = new HashSet<int>(Regex.Matches(m.Groups["ids"].Value, @"\d+").Cast<Match>()
            .Select(x => int.Parse(x.Value, CultureInfo.InvariantCulture)));
        var after = long.Parse(m.Groups["after"].Value, CultureInfo.InvariantCulture);
        var since = EventRecord.ParseTime(m.Groups["since"].Value);
        return e => ids.Contains(e.Id) && e.RecordId > after && e.TimeCreated >= since;
    }

    public void Dispose() { }
}

internal sealed class EventRecord : IDisposable
{
    private readonly XElement _event;

    internal EventRecord(XElement e)
    {
        _event = e;
        var system = e.Elements().First(x => x.Name.LocalName == "System");
        string Field(string name) => system.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim() ?? "";
        Id = int.Parse(Field("EventID"), CultureInfo.InvariantCulture);
        RecordId = long.Parse(Field("EventRecordID"), CultureInfo.InvariantCulture);
        TimeCreated = ParseTime(system.Elements().First(x => x.Name.LocalName == "TimeCreated").Attribute("SystemTime")!.Value);
    }

    internal int Id { get; }
    public long? RecordId { get; }
    public DateTime? TimeCreated { get; }

    public string ToXml() => _event.ToString(SaveOptions.DisableFormatting);

    internal static DateTime ParseTime(string text)
        => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    public void Dispose() { }
}
