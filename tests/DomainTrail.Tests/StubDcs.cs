/*
 * Sets STUB_DC_DIR to a fresh temporary folder and puts the repository's stubs/bin first on PATH
 * for the lifetime of the object, and Dispose restores both and deletes the folder. Write and
 * WriteLog place per-controller files under that folder. The static Event builds one Security-log
 * event as XML and is also used on its own by the parser tests. It escapes each value and leaves
 * an empty EventData element when no fields are given.
 */
using System.Globalization;
using System.Security;

namespace DomainTrail.Tests;

/// <summary>
/// A STUB_DC_DIR of the test's own, with stubs/bin on PATH, for the domain-controller stand-ins.
/// The variables are the process's, so the tests that use this run in one collection.
/// </summary>
public sealed class StubDcs : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so these capture the values from before
    /// this object changes them.
    /// </summary>
    private readonly string? _oldDir = Environment.GetEnvironmentVariable("STUB_DC_DIR");
    private readonly string? _oldPath = Environment.GetEnvironmentVariable("PATH");

    /// <summary>
    /// Root is created while the object is built, before the constructor points STUB_DC_DIR at it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("dt-dcs-").FullName;

    public StubDcs()
    {
        // Walks up from the test binaries until it finds the folder holding DomainTrail.sln. If
        // none exists, Parent becomes null at the root and the loop throws.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "DomainTrail.sln"))) repo = repo.Parent!;
        Environment.SetEnvironmentVariable("STUB_DC_DIR", Root);
        // Prepending makes programs in stubs/bin take precedence over any of the same name later
        // on PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo.FullName, "stubs", "bin") + Path.PathSeparator + _oldPath);
    }

    public void Write(string dc, string file, string text)
    {
        // Each controller gets a subfolder named after it, created on its first write.
        Directory.CreateDirectory(Path.Combine(Root, dc));
        File.WriteAllText(Path.Combine(Root, dc, file), text);
    }

    /// <summary>A Security log as Event Viewer saves it.</summary>
    public void WriteLog(string dc, params string[] events)
        => Write(dc, "Security.xml", "<Events>\n" + string.Join("\n", events) + "\n</Events>");

    /// <summary>One event; data holds its EventData fields.</summary>
    public static string Event(int id, long recordId, DateTime timeUtc, params (string Name, string Value)[] data)
        => "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System>" +
           "<Provider Name=\"Microsoft-Windows-Security-Auditing\" Guid=\"{54849625-5478-4994-A5BA-3E3B0328C30D}\"/>" +
           $"<EventID>{id}</EventID><Version>0</Version><Level>0</Level><Keywords>0x8020000000000000</Keywords>" +
           $"<TimeCreated SystemTime=\"{timeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture)}\"/>" +
           $"<EventRecordID>{recordId}</EventRecordID><Correlation/><Execution ProcessID=\"668\" ThreadID=\"4120\"/>" +
           "<Channel>Security</Channel><Computer>dc01.corp.example</Computer><Security/></System><EventData>" +
           string.Concat(data.Select(d => $"<Data Name=\"{d.Name}\">{SecurityElement.Escape(d.Value)}</Data>")) +
           "</EventData></Event>";

    public void Dispose()
    {
        // Setting a variable to null removes it, so a variable that was absent before becomes
        // absent again.
        Environment.SetEnvironmentVariable("STUB_DC_DIR", _oldDir);
        Environment.SetEnvironmentVariable("PATH", _oldPath);
        Directory.Delete(Root, true);
    }
}
