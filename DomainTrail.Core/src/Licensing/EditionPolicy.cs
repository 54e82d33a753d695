using System;

namespace DomainTrail.Core.Licensing;

/// <summary>
/// Free vs paid differences:
/// free keeps a 7-day history, tray alerts only and no CSV/PDF export;
/// paid keeps the configured retention, delivers on every channel and exports.
/// </summary>
public static class EditionPolicy
{
    public const int FreeHistoryDays = 7;

    /// <summary>
    /// Paid history follows the setting within 7 to 3650 days: 0 gives 7, 5000 gives 3650, 365
    /// stays 365. Free ignores the setting.
    /// </summary>
    public static int HistoryDays(bool paid, int retentionSetting)
        => paid ? Math.Clamp(retentionSetting, 7, 3650) : FreeHistoryDays;

    public static bool CanExportCsvOrPdf(bool paid) => paid;

    /// <summary>Delivery channels: the tray is open to everyone; other delivery is paid.</summary>
    public static bool CanDeliver(AlertChannel channel, bool paid)
        => paid || channel == AlertChannel.Tray;

    public static string FreeNote =>
        "Free edition: the last 7 days, tray alerts only, no CSV/PDF export. Start the free trial on the License tab for full history, alert delivery and exports.";
}
