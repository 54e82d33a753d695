// Part of the domain-controller stand-ins (stubs/EventLog, stubs/DirectoryServices): a Windows
// domain controller is a host these machines lack, so one folder stands for all of them. The
// environment variable STUB_DC_DIR names it; it holds one folder for each domain controller, named
// as in the settings (the local machine's is "localhost"). A DC without a folder cannot be reached.
namespace DomainTrail.StandIns;

internal static class StubDc
{
    /// <summary>The folder of the named domain controller, or null when it cannot be reached.</summary>
    public static string? Folder(string name)
    {
        var root = Environment.GetEnvironmentVariable("STUB_DC_DIR");
        if (string.IsNullOrEmpty(root) || name.Trim().Length == 0) return null;
        var folder = Path.Combine(root, name.Trim());
        return Directory.Exists(folder) ? folder : null;
    }
}
