namespace AprsControl.Core.Util;

public static class StarGeometry
{
    public readonly record struct Point(double X, double Y);

    /// <summary>
    /// Vertices of a star with <paramref name="spikes"/> points, alternating outer and inner
    /// radius, the first outer point straight up.
    /// </summary>
    public static IEnumerable<Point> BuildStarPoints(double cx, double cy, double outerR, double innerR, int spikes)
    {
        spikes = Math.Max(2, spikes);
        var step = Math.PI / spikes;
        for (var i = 0; i < spikes * 2; i++)
        {
            var r = i % 2 == 0 ? outerR : innerR;
            var a = -Math.PI / 2 + i * step;
            yield return new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }
    }
}
