namespace AprsControl.Core.Maps;

/// <summary>Persisted map camera, per protocol.</summary>
public readonly record struct MapCameraState(
    double CenterLat,
    double CenterLon,
    int Zoom,
    string Layer,
    string SelectedCallsign);
