/*
 * Drives DcDialog by setting its text boxes and check box and clicking its buttons by caption. It
 * then calls Program.Save and reads the settings and credential files back to see what was stored.
 * Each test instance works in its own temporary folder. The connection test points STUB_DC_DIR at
 * a folder holding a three-event Security.xml and pumps Windows Forms messages until the dialog
 * reports a result.
 */
using DomainTrail.Core.Config;
using DomainTrail.UI;

namespace DomainTrail.UI.Tests;

/// <summary>The Add / Edit domain controller dialog, clicked as a user does, then saved by the start.</summary>
public sealed class DcDialogTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps the folders of separate tests apart.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dt-ui-" + Guid.NewGuid().ToString("N"));
    private string SettingsPath => Path.Combine(_root, "settings.json");
    private string CredentialPath => Path.Combine(_root, "credentials.dat");

    public DcDialogTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Walks depth-first with each control before its children, and the indexes used by Box follow
    /// that order.
    /// </summary>
    private static IEnumerable<Control> All(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>The dialog's boxes in screen order: name, account, password.</summary>
    private static TextBox Box(DcDialog dialog, int index) => All(dialog).OfType<TextBox>().ElementAt(index);

    /// <summary>
    /// Single throws when no button, or more than one, carries the caption.
    /// </summary>
    private static void Click(DcDialog dialog, string text)
        => All(dialog).OfType<Button>().Single(b => b.Text == text).PerformClick();

    private static bool Says(DcDialog dialog, string text) => All(dialog).OfType<Label>().Any(l => l.Text.StartsWith(text, StringComparison.Ordinal));

    [Fact]
    public void Add_saves_the_new_domain_controller_and_refuses_an_empty_name()
    {
        var settings = SettingsStore.Load(SettingsPath);
        using var dialog = new DcDialog(null);
        // The dialog is shown modelessly, so each click returns at once and DialogResult can be
        // read afterwards.
        dialog.Show();
        Assert.Equal("Add a domain controller", dialog.Text);

        // With an empty name, Save leaves DialogResult unset and shows a message label.
        Click(dialog, "Save");
        Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
        Assert.True(Says(dialog, "Enter the domain controller's name."));

        // Surrounding spaces are trimmed from the saved name.
        Box(dialog, 0).Text = " dc09.corp.example ";
        Click(dialog, "Save");
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        Program.Save(settings, dialog, SettingsPath, CredentialPath);

        Assert.Equal("dc09.corp.example", Assert.Single(SettingsStore.Load(SettingsPath).Dcs).Name);
        // No account or password was entered, so no credential file is written.
        Assert.False(File.Exists(CredentialPath));
    }

    [Fact]
    public void Edit_switches_to_another_account_and_stores_its_password()
    {
        var saved = new AppSettings();
        saved.Dcs.Add(new DcConfig { Name = "dc01.corp.example" });
        SettingsStore.Save(saved, SettingsPath);
        var settings = SettingsStore.Load(SettingsPath);

        using var dialog = new DcDialog(settings.Dcs[0]);
        dialog.Show();
        Assert.Equal("Edit dc01.corp.example", dialog.Text);
        // Indexes 1 and 2 are the account and password boxes.
        All(dialog).OfType<CheckBox>().Single().Checked = true;
        Box(dialog, 1).Text = @"CORP\log.reader";
        // Unlike the name, the password is stored with its spaces kept.
        Box(dialog, 2).Text = " pass word ";
        Click(dialog, "Save");
        Program.Save(settings, dialog, SettingsPath, CredentialPath);

        var dc = Assert.Single(SettingsStore.Load(SettingsPath).Dcs);
        Assert.True(dc.UseOtherAccount);
        Assert.Equal(@"CORP\log.reader", dc.User);
        Assert.Equal(" pass word ", CredentialStore.TryGet(dc.CredentialKey, out var error, CredentialPath));
        Assert.Null(error);
    }

    [Fact]
    public void Test_connection_gives_the_security_log_record_count_and_cancel_keeps_the_edited_controller()
    {
        var dcs = Path.Combine(_root, "dcs");
        Directory.CreateDirectory(Path.Combine(dcs, "dc01.corp.example"));
        // These are record ids 500 to 502, and the dialog is expected to report exactly three
        // records.
        var events = string.Concat(Enumerable.Range(0, 3).Select(i =>
            "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System><EventID>4720</EventID>" +
            $"<TimeCreated SystemTime=\"2026-03-0{i + 1}T08:00:00.0000000Z\"/><EventRecordID>{500 + i}</EventRecordID>" +
            "<Channel>Security</Channel><Computer>dc01.corp.example</Computer></System></Event>"));
        File.WriteAllText(Path.Combine(dcs, "dc01.corp.example", "Security.xml"), "<Events>" + events + "</Events>");
        var old = Environment.GetEnvironmentVariable("STUB_DC_DIR");
        // Only STUB_DC_DIR is changed here, and the finally block restores the previous value.
        Environment.SetEnvironmentVariable("STUB_DC_DIR", dcs);
        try
        {
            var existing = new DcConfig { Name = "dc00.corp.example" };
            using var dialog = new DcDialog(existing);
            dialog.Show();
            Box(dialog, 0).Text = "dc01.corp.example";
            // The result can arrive later, so the loop pumps messages with DoEvents for up to 20
            // seconds until a result label appears.
            Click(dialog, "Test connection");
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!Says(dialog, "Connected") && !Says(dialog, "Could not") && DateTime.UtcNow < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(Says(dialog, "Connected. The Security log holds 3 records, back to "),
                string.Join(" | ", All(dialog).OfType<Label>().Select(l => l.Text)));
            // Cancelling after editing the name leaves the DcConfig passed in unchanged.
            Click(dialog, "Cancel");
            Assert.Equal("dc00.corp.example", existing.Name);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUB_DC_DIR", old);
        }
    }
}
