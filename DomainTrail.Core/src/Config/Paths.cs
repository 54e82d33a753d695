/*
 * Derives every storage location from one root. The root is the DOMAINTRAIL_DATA variable when
 * that is non-empty, and otherwise a per-user folder under LocalApplicationData.
 */
using System;
using System.IO;

namespace DomainTrail.Core.Config;

/// <summary>Storage locations (LocalApplicationData, the license under ProgramData). Override root with DOMAINTRAIL_DATA for tests.</summary>
public static class Paths
{
    /// <summary>
    /// Read on each access, so changing the variable at runtime moves every path derived from it.
    /// </summary>
    public static string Root =>
        Environment.GetEnvironmentVariable("DOMAINTRAIL_DATA") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", "DomainTrail");
    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string CredentialFile => Path.Combine(Root, "credentials.dat");
    public static string LogDir => Path.Combine(Root, "Logs");
    public static string ReportDir => Path.Combine(Root, "Reports");
    public static string DataDir => Path.Combine(Root, "Data");
    public static string DemoDataDir => Path.Combine(Root, "DemoData");
    /// <summary>
    /// Folder of the stored license file. Machine-wide under ProgramData, not per-user.
    /// </summary>
    public static string LicenseDir =>
        Environment.GetEnvironmentVariable("DOMAINTRAIL_DATA") is { Length: > 0 } overrideRoot
            ? Path.Combine(overrideRoot, "License")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DomainTrail", "License");
    /// <summary>
    /// When DOMAINTRAIL_DATA is set, the license file sits in a License subfolder of that root
    /// instead of the machine-wide CommonApplicationData folder.
    /// </summary>
    public static string LicenseFile => Path.Combine(LicenseDir, "license.dat");

    public static void EnsureAll()
    {
        // Creates parent folders before children; CreateDirectory does nothing for a folder that
        // already exists.
        foreach (var d in new[] { Root, LogDir, ReportDir, DataDir, LicenseDir })
            Directory.CreateDirectory(d);
    }
}
