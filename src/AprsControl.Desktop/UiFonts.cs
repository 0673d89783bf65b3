using Avalonia;

namespace AprsControl.Desktop;

/// <summary>
/// Font sizes for layouts built in code, and the FontSize* resources the XAML reads; both follow
/// the density scale set by <see cref="Apply"/>.
/// </summary>
public static class UiFonts
{
    private static readonly (string Key, double Size)[] Sizes =
    {
        ("FontSizeCaption", 11), ("FontSizeSmall", 12), ("FontSizeBody", 13), ("FontSizeBase", 14),
        ("FontSizeSectionTitle", 15), ("FontSizeBanner", 16), ("FontSizeSubheading", 18),
        ("FontSizeH2", 20), ("FontSizeH1", 24), ("FontSizeDisplay", 28),
    };

    public static double Scale { get; private set; } = 1.0;
    public static double Caption { get; private set; } = 11;
    public static double Small { get; private set; } = 12;
    public static double Body { get; private set; } = 13;
    public static double Base { get; private set; } = 14;
    public static double SectionTitle { get; private set; } = 15;
    public static double Brand { get; private set; } = 16;
    public static double Subheading { get; private set; } = 18;

    public static void Apply(double scale)
    {
        Scale = scale is > 0.5 and < 3 ? scale : 1.0;
        Caption = Scaled(11);
        Small = Scaled(12);
        Body = Scaled(13);
        Base = Scaled(14);
        SectionTitle = Scaled(15);
        Brand = Scaled(16);
        Subheading = Scaled(18);

        if (Application.Current is { } app)
        {
            foreach (var (key, size) in Sizes)
            {
                var value = Scaled(size);
                // Unchanged values are not written again, so no needless resource change is raised.
                if (!app.Resources.TryGetValue(key, out var old) || old is not double d || d != value)
                    app.Resources[key] = value;
            }
        }
    }

    // Half-point steps keep text crisp.
    private static double Scaled(double size) => Math.Round(size * Scale * 2) / 2;
}
