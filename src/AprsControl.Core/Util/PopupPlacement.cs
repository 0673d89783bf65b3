namespace AprsControl.Core.Util;

/// <summary>Places a popup box next to a map marker, inside the view.</summary>
public static class PopupPlacement
{
    public readonly record struct Result(double X, double Y, bool Above);

    /// <summary>
    /// Centres the box horizontally on the anchor and puts it above the marker (clear of a star of
    /// <paramref name="starSize"/>) when it fits there, else below; both axes are then clamped to
    /// keep <paramref name="margin"/> from the view edges.
    /// </summary>
    public static Result Place(
        double anchorX, double anchorY, double width, double height,
        double viewW, double viewH, double margin, double starSize)
    {
        var x = Clamp(anchorX - width / 2, margin, viewW - width - margin);
        var aboveY = anchorY - starSize - height;
        var above = aboveY >= margin;
        var y = above ? aboveY : anchorY + starSize;
        y = Clamp(y, margin, viewH - height - margin);
        return new Result(x, y, above);
    }

    // When the box is larger than the view, the lower bound wins so the box starts at the margin.
    private static double Clamp(double v, double min, double max) => Math.Max(min, Math.Min(v, max));
}
