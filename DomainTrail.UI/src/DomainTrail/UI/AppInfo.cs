using System.Reflection;

namespace DomainTrail.UI;

/// <summary>
///  Facts about the DomainTrail program itself: the Version, the beta note and what the program
///  sends off this computer.
/// </summary>
static class AppInfo
{
  /// <summary>
  ///  Tells people what has been tested so far and what is fully working.
  /// </summary>
  public const string BetaNote = "Beta: reading a real domain controller remotely (Event Log Readers access, saved credentials, audit-policy check over WinRM, SYSVOL audit settings, stale-account lookup over LDAP, Group Policy link events) has been tested only on a lab machine so far. If something does not work on your domain, send feedback through Support and we will fix it. Demo mode and the local Security log are fully working.";

	/// <summary>
	///  What DomainTrail sends off this computer, for anyone to read.
	/// </summary>
	public const string Disclosure = "What DomainTrail sends off this computer: to the SOLMEVIO licensing server, " +
		"when you start a trial, activate a key, or about every 12 hours to confirm the license is still " +
		"valid: the license key, your email address (trial and activation), a hashed machine id, the " +
		"product name and version. When DomainTrail itself fails, the error (its message and where in the " +
		"program it happened, with passwords, e-mail addresses and the Windows user name in file paths " +
		"masked; the error text can still name a domain controller DomainTrail was reading) is sent to " +
		"SOLMEVIO's AutoTicket service (errorreports.example) so the bug gets fixed; this is always on and cannot be " +
		"switched off. The update check asks SOLMEVIO's Ratchet service whether a newer version exists (the " +
		"version number only); an administrator's DisableUpdateChecks policy turns that off. " +
		"Nothing else leaves this computer: DomainTrail reads the Security event logs of the domain " +
		"controllers you add and (read-only) your directory, and the collected history, reports and saved " +
		"secrets stay on this computer. Alerts go only to the Teams, Slack or mail server you set up " +
		"yourself.";

  /// <summary>
  ///  The version, from the build (see <c>&lt;Version&gt;</c> in the project file). Anything after
  ///  a "+" separator (build metadata, not the version) is cut off.
  /// </summary>
  public static string Version { get; } =
    (typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
    ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "?").Split('+')[0];
}
