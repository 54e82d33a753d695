// Stand-in for the maker's SOLMEVIO.Tools.WinFormsKit, the shared look of its Windows Forms windows,
// which no registry serves. Only what DomainTrail's window calls: the text roles, Control.SetRole
// and ThemeManager.Attach, with one plain light theme.
using System.Drawing;
using System.Windows.Forms;

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>What a piece of text says, which decides its colour.</summary>
public enum TextRole
{
    Muted,
    OkText,
    DangerText,
}

public static class ThemeManager
{
    public static readonly Color Background = SystemColors.Control;
    public static readonly Color Text = SystemColors.ControlText;

    /// <summary>Gives the form the theme; its controls take the colours from it.</summary>
    public static void Attach(Form form)
    {
        form.BackColor = Background;
        form.ForeColor = Text;
    }

    /// <summary>The colour of each text role.</summary>
    public static Color ColorOf(TextRole role) => role switch
    {
        TextRole.Muted => SystemColors.GrayText,
        TextRole.OkText => Color.FromArgb(0x1B, 0x7F, 0x3B),
        TextRole.DangerText => Color.FromArgb(0xB4, 0x23, 0x18),
        _ => Text,
    };
}

public static class ControlExtensions
{
    /// <summary>Gives the control its role's colour.</summary>
    public static void SetRole(this Control control, TextRole role) => control.ForeColor = ThemeManager.ColorOf(role);
}
