namespace PhotoDriveViewer.Models;

/// <summary>Photos merged into one map marker.</summary>
public sealed class MapPhotoCluster
{
    public string Id { get; init; } = "";
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public IReadOnlyList<MediaItem> Items { get; init; } = Array.Empty<MediaItem>();
}

/// <summary>A visible map area: its center and its span in degrees.</summary>
public readonly record struct MapCoordinateRegion(
    double CenterLatitude,
    double CenterLongitude,
    double LatitudeDelta,
    double LongitudeDelta);
