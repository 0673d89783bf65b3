using System.Globalization;

namespace AprsControl.Services;

/// <summary>Shared dashboard layout constants and persistence keys.</summary>
public static class DashboardLayout
{
    /// <summary>Settings row key: collapse map for full-width tactical list.</summary>
    public const string CollapsedSettingKey = "dashboard.map_collapsed";

    /// <summary>Settings row key: map row height fraction (0–1) in saved workspaces.</summary>
    public const string RowRatioSettingKey = "dashboard.map_row_ratio";

    /// <summary>Default share of dashboard height for the map (68%); chat gets the remainder.</summary>
    public const double DefaultMapRatio = 0.68;

    /// <summary>
    /// Ratios outside 0.45–0.82 are clamped, e.g. 0.9 becomes 0.82 and 0.3 becomes 0.45.
    /// </summary>
    public const double MinMapRatio = 0.45;
    public const double MaxMapRatio = 0.82;

    /// <summary>Minimum height for the map pane.</summary>
    public const double MinMapPaneHeight = 300;

    /// <summary>Minimum height for the chat pane.</summary>
    public const double MinChatPaneHeight = 180;

    public static double ClampMapRatio(double ratio) =>
        Math.Clamp(ratio, MinMapRatio, MaxMapRatio);

    /// <summary>
    /// Invariant culture keeps digits stable across locales, e.g. 3 and 12 give "3·12".
    /// </summary>
    public static string FormatSummary(int messengerCount, int heardCount) =>
        messengerCount.ToString(CultureInfo.InvariantCulture) + "·" + heardCount.ToString(CultureInfo.InvariantCulture);
}
