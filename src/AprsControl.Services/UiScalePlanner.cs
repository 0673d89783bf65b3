namespace AprsControl.Services;

/// <summary>UI density values; "auto" in <see cref="UiDensityPreference"/> picks one from the screen.</summary>
public enum UiDensity
{
    Compact,
    Normal,
    Wide,
}

/// <summary>
/// Pure sizing rules for the shell: fits window sizes (device-independent pixels) into a screen
/// work area given in physical pixels with its scaling, and picks the density for "auto".
/// </summary>
public static class UiScalePlanner
{
    /// <summary>Share of the work area a window may cover, so its frame stays on the screen.</summary>
    public const double WorkAreaShare = 0.96;

    public static (double Width, double Height) FitWindow(
        double width, double height, double workWidth, double workHeight, double scaling)
    {
        // An unknown work area (0 or NaN) leaves the requested size as it is.
        if (!(workWidth > 0) || !(workHeight > 0))
            return (width, height);
        var scale = scaling > 0 ? scaling : 1.0;
        var maxW = Math.Floor(workWidth / scale * WorkAreaShare);
        var maxH = Math.Floor(workHeight / scale * WorkAreaShare);
        return (Math.Min(width, maxW), Math.Min(height, maxH));
    }

    /// <summary>Density for "auto": small work areas get Compact, large ones Wide.</summary>
    public static UiDensity AutoDensity(double workWidth, double workHeight, double scaling)
    {
        var scale = scaling > 0 ? scaling : 1.0;
        var w = workWidth / scale;
        var h = workHeight / scale;
        if (!(w > 0) || !(h > 0))
            return UiDensity.Normal;
        if (w < 1366 || h < 768)
            return UiDensity.Compact;
        return w >= 2400 && h >= 1300 ? UiDensity.Wide : UiDensity.Normal;
    }

    /// <summary>Font scale factor of a density.</summary>
    public static double FontScale(UiDensity density) => density switch
    {
        UiDensity.Compact => 0.92,
        UiDensity.Wide => 1.12,
        _ => 1.0,
    };

    /// <summary>First-run main window size: 1440 x 900, grown with the font scale, fitted to the work area.</summary>
    public static (double Width, double Height) MainWindowSize(
        UiDensity density, double workWidth, double workHeight, double scaling)
    {
        var f = FontScale(density);
        return FitWindow(Math.Round(1440 * f), Math.Round(900 * f), workWidth, workHeight, scaling);
    }
}
