using System.Windows.Forms;

static partial class ApplicationConfiguration
{
  /// <summary>
  ///  One place to set Windows Forms' own settings before the window opens: visual styles, the
  ///  "compatible text rendering" choice, and the DPI mode.
  /// </summary>
  public static void Initialize()
  {
    Application.EnableVisualStyles();
    // Call before any window is created; later calls throw or have no effect.
    Application.SetCompatibleTextRenderingDefault(false);
    Application.SetHighDpiMode(HighDpiMode.DpiUnaware);
  }
}
