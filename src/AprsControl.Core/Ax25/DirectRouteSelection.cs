namespace AprsControl.Core.Ax25;

/// <summary>Learned vs manual path choice for one contact (pure, testable).</summary>
public sealed record DirectRouteSelection(
    string Mode,
    string ManualPath,
    string EffectivePath,
    bool UsesFallback,
    string Status,
    bool HasLearnedRoute = false,
    int HopCount = NewNHopPath.DefaultHops);
