using DomainTrail.Core.Config;

namespace DomainTrail.UI;

/// <summary>
///  The window's start: the Add / Edit domain controller dialog. With no argument it adds a domain
///  controller; with the name of a configured one, it edits that one.
/// </summary>
static class Program
{
  [STAThread]
  static void Main(string[] args)
  {
    ApplicationConfiguration.Initialize();
    var settings = SettingsStore.Load();
    var existing = args.Length > 0
      ? settings.Dcs.FirstOrDefault(d => d.Name.Equals(args[0], StringComparison.OrdinalIgnoreCase))
      : null;
    using var dialog = new DcDialog(existing);
    if (dialog.ShowDialog() == DialogResult.OK)
      Save(settings, dialog);
  }

  /// <summary>
  ///  What Save leaves to the caller: a new domain controller joins the settings, the settings are
  ///  saved, and a typed password is stored under the DC's credential key. Null paths are the real
  ///  files.
  /// </summary>
  internal static void Save(AppSettings settings, DcDialog dialog, string? settingsPath = null, string? credentialPath = null)
  {
    if (!settings.Dcs.Contains(dialog.Dc))
      settings.Dcs.Add(dialog.Dc);
    SettingsStore.Save(settings, settingsPath);
    if (dialog.NewPassword != null)
      CredentialStore.Set(dialog.Dc.CredentialKey, dialog.NewPassword, credentialPath);
  }
}
