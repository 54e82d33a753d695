/*
 * Edits one domain controller entry. The constructor fills the fields from Dc and builds the
 * layout. Save runs Check on Dc itself, which validates the input, copies the fields in and sets
 * NewPassword, and the dialog closes with OK only when that passes. Test connection runs the same
 * Check on a throwaway copy, picks a password, and reads the Security log summary on a pool
 * thread. UpdateEnabled ties the account and password boxes to the checkbox, and Say reports every
 * outcome in the result label.
 */
using System.Drawing;
using DomainTrail.Core.Collector;
using DomainTrail.Core.Config;
using SOLMEVIO.Tools.WinFormsKit;

namespace DomainTrail.UI;

/// <summary>
///  The "Add a domain controller" dialog (and, with a controller already loaded in it, "Edit")
///  (the DC's name, which account reads the DC, and a "Test connection" button that reports how
///  much history is in the log). .Dc comes back updated when the dialog is saved.
/// </summary>
sealed class DcDialog : Form
{
  /// <summary>
  /// When editing, this is the caller's own object, so a successful Save changes it in place and
  /// Cancel leaves it untouched.
  /// </summary>
  public DcConfig Dc { get; }

  /// <summary>
  ///  Non-null means: the user typed a password for the chosen account, and the caller stores it
  ///  (the dialog does not store it).
  /// </summary>
  public string? NewPassword { get; private set; }

  readonly TextBox _name = new() { Width = 300 };
  readonly CheckBox _other = new() { Text = "Use another account instead of the Windows account running DomainTrail", AutoSize = true };
  readonly TextBox _user = new() { Width = 300 };
  readonly TextBox _password = new() { Width = 300, UseSystemPasswordChar = true };
  readonly Label _result = new() { AutoSize = true, MaximumSize = new Size(470, 0) };
  readonly Button _test = new() { Text = "Test connection", AutoSize = true };

  public DcDialog(DcConfig? existing)
  {
    Dc = existing ?? new DcConfig();
    Text = existing == null ? "Add a domain controller" : $"Edit {existing.DisplayName}";
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterParent;
    AutoScaleMode = AutoScaleMode.Dpi;
    ClientSize = new Size(520, 340);
    _name.Text = Dc.Name;
    _other.Checked = Dc.UseOtherAccount;
    _user.Text = Dc.User;
    // The handler is attached after the fields are filled, so setting Checked above raises
    // nothing, and the explicit UpdateEnabled call later sets the starting state.
    _other.CheckedChanged += (_, _) => UpdateEnabled();

    var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(12, 12, 12, 0) };
    Add("Domain controller (full DNS name)", _name);
    grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    // The empty label fills the left column of this row so the checkbox lines up with the text
    // boxes in the right column.
    grid.Controls.Add(new Label());
    grid.Controls.Add(_other);
    Add("Account (DOMAIN\\name)", _user);
    Add("Password", _password);

    var note = new Label
  	{
	  Text = "DomainTrail only reads. The account needs to be a member of \"Event Log Readers\" on the domain controller (any domain user can read the directory for the stale-account " +
          "report). The firewall rule \"Remote Event Log Management\" must allow the connection. Use the full name, for example dc01.corp.local.",
          AutoSize = true, MaximumSize = new Size(490, 0), Margin = new Padding(12, 8, 12, 4), Dock = DockStyle.Top
  	};
    note.SetRole(TextRole.Muted);
    _result.Margin = new Padding(12, 4, 12, 4);
    _result.Dock = DockStyle.Top;

    var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(12) };
    // With DialogResult None, Save does not close the dialog by itself; it closes only when Check
    // succeeds and sets OK.
    var save = new Button { Text = "Save", AutoSize = true, DialogResult = DialogResult.None };
    var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
    save.Click += (_, _) => { if (Check(Dc)) DialogResult = DialogResult.OK; };
    _test.Click += async (_, _) => await TestAsync();
    buttons.Controls.AddRange([cancel, save, _test]);
    AcceptButton = save;
    CancelButton = cancel;

    Controls.Add(_result);
    Controls.Add(note);
    Controls.Add(grid);
    Controls.Add(buttons);
    // WinForms docks controls by z-order, so this changes where the grid sits among the three
    // Top-docked controls.
    grid.BringToFront();
    UpdateEnabled();
    ThemeManager.Attach(this);

    void Add(string label, Control c)
    {
      grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 6) });
      grid.Controls.Add(c);
    }
  }

  void UpdateEnabled()
  {
    _user.Enabled = _other.Checked;
    _password.Enabled = _other.Checked;
    if (_other.Checked && Dc.UseOtherAccount && _password.Text.Length == 0)
      _password.PlaceholderText = "leave empty to keep the saved password";
  }

  bool Check(DcConfig dc)
  {
    // On any failure the message shows in red and nothing is copied into dc.
    if (string.IsNullOrWhiteSpace(_name.Text)) { Say("Enter the domain controller's name.", false); return false; }
    if (_other.Checked && string.IsNullOrWhiteSpace(_user.Text)) { Say("Enter the account.", false); return false; }
    dc.Name = _name.Text.Trim();
    dc.UseOtherAccount = _other.Checked;
    dc.User = _other.Checked ? _user.Text.Trim() : "";
    NewPassword = _other.Checked && _password.Text.Length > 0 ? _password.Text : null;
    return true;
  }

  async Task TestAsync()
  {
    // Check copies the fields into dc, a copy of Dc, and into NewPassword, so the test uses what is
    // on screen while Dc keeps its values until Save.
    var dc = new DcConfig { Id = Dc.Id };
    if (!Check(dc)) return;
    // The button stays disabled during the await so a second test cannot start alongside the
    // first.
    _test.Enabled = false;
    Say("Connecting...", true);
    try
    {
      // A typed password wins. Otherwise the stored one is used when another account is chosen,
      // and null means the Windows account running DomainTrail.
      var pw = NewPassword ?? (dc.UseOtherAccount ? CredentialStore.TryGet(dc.CredentialKey, out _) : null);
      // GetLogInfo runs on a pool thread so the dialog stays responsive while connecting.
      var info = await Task.Run(() => new EventLogSource().GetLogInfo(dc, pw));
      // For example, with 1500 records and a known oldest event, this reads "Connected. The
      // Security log holds 1500 records, back to" plus the local time; with no oldest time it ends
      // right after "records".
      Say($"Connected. The Security log holds {info.RecordCount} records" +
        (info.OldestEventUtc is { } t ? $", back to {t.ToLocalTime():g}." : "."), true);
    }
    catch (Exception x) when (x is not OutOfMemoryException) { Say("Could not read the Security log: " + CollectionEngine.ErrorText(x), false); }
    finally { if (!IsDisposed) _test.Enabled = true; }
  }

  void Say(string text, bool ok)
  {
    _result.Text = text;
    _result.SetRole(ok ? TextRole.OkText : TextRole.DangerText);
  }
}
