namespace AprsControl.Services;

/// <summary>Stored-size rules of the main window (sizes in device-independent pixels).</summary>
public static class MainWindowLayout
{
    // Same as MinWidth/MinHeight in MainWindow.axaml.
    public const double MinWidth = 640;
    public const double MinHeight = 480;
    public const double MaxStored = 16384;

    public static bool IsStoredSizeUsable(double width, double height) =>
        WindowSizeRules.IsUsable(width, height, MinWidth, MinHeight);

    public static (double Width, double Height) ClampToWorkArea(
        double width, double height, double workWidth, double workHeight, double scaling) =>
        UiScalePlanner.FitWindow(Math.Max(width, MinWidth), Math.Max(height, MinHeight),
            workWidth, workHeight, scaling);
}

/// <summary>Stored-size rules of the floating Emergency window.</summary>
public static class EmergencyWindowLayout
{
    // Same as MinWidth/MinHeight in EmergencyWindow.axaml.
    public const double MinWidth = 640;
    public const double MinHeight = 480;

    public static bool IsStoredSizeUsable(double width, double height) =>
        WindowSizeRules.IsUsable(width, height, MinWidth, MinHeight);

    public static double ClampWidth(double width) => Math.Clamp(width, MinWidth, MainWindowLayout.MaxStored);
    public static double ClampHeight(double height) => Math.Clamp(height, MinHeight, MainWindowLayout.MaxStored);
}

/// <summary>Stored-size rules of the floating tactical map window.</summary>
public static class TacticalMapWindowLayout
{
    // Same as MinWidth/MinHeight in TacticalMapWindow.axaml.
    public const double MinWidth = 640;
    public const double MinHeight = 480;

    public static bool IsStoredSizeUsable(double width, double height) =>
        WindowSizeRules.IsUsable(width, height, MinWidth, MinHeight);

    public static double ClampWidth(double width) => Math.Clamp(width, MinWidth, MainWindowLayout.MaxStored);
    public static double ClampHeight(double height) => Math.Clamp(height, MinHeight, MainWindowLayout.MaxStored);
}

internal static class WindowSizeRules
{
    // 0 is the "never saved" default. A size far below the minimum or beyond any screen is a
    // corrupt value, not a size the user chose.
    public static bool IsUsable(double width, double height, double minWidth, double minHeight) =>
        double.IsFinite(width) && double.IsFinite(height)
        && width >= minWidth / 2 && height >= minHeight / 2
        && width <= MainWindowLayout.MaxStored && height <= MainWindowLayout.MaxStored;
}
