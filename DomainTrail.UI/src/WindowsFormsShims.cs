namespace System.Windows.Forms;

/// <summary>
///  The DPI modes of newer Windows Forms. .NET Framework 4.8's Windows Forms, and Mono's, have no
///  such setting.
/// </summary>
public enum HighDpiMode
{
  DpiUnaware,
  SystemAware,
  PerMonitor,
  PerMonitorV2,
  DpiUnawareGdiScaled,
}

/// <summary>
///  Two members of newer Windows Forms that the window calls and that Windows Forms on .NET
///  Framework 4.8 (and so Mono's) lacks. Both do nothing: the DPI handling stays the framework's
///  own, and the text box shows no placeholder.
/// </summary>
static class WindowsFormsShims
{
  extension(Application)
  {
    /// <summary>Does nothing and returns false: the mode is not changed.</summary>
    public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
  }

  extension(TextBox textBox)
  {
    /// <summary>Always empty; setting it does nothing.</summary>
    public string PlaceholderText
    {
      get => "";
      set { }
    }
  }
}
