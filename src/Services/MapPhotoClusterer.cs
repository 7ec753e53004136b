/*
 * Groups photos into map markers by sorting each located photo into a latitude/longitude grid
 * whose cell size matches a fixed number of screen pixels at the current zoom. Each occupied cell
 * becomes one cluster, placed at the average position of its photos, with the newest photos first.
 * Photos without both coordinates, or outside the viewport plus a margin, are left out.
 * RegionFitting instead builds a padded bounding region around every located photo, and
 * RegionFittingAll calls it with a smaller padding factor.
 */
using PhotoDriveViewer.Models;

namespace PhotoDriveViewer.Services;

/// <summary>Grid-based clustering for map photo markers (screen-pixel space).</summary>
public static class MapPhotoClusterer
{
    /// <param name="cellPixelSize">Merge photos within roughly this many screen pixels.</param>
    public static IReadOnlyList<MapPhotoCluster> Cluster(
        IEnumerable<MediaItem> items,
        MapCoordinateRegion region,
        double mapWidth,
        double mapHeight,
        double cellPixelSize = 72)
    {
        // A map with no usable size or a region with no span returns no clusters, which also keeps
        // the pixel-to-degree divisions below away from zero.
        if (mapWidth <= 1 || mapHeight <= 1 || region.LatitudeDelta <= 0 || region.LongitudeDelta <= 0)
            return Array.Empty<MapPhotoCluster>();

        // Converts the pixel cell size into degrees: a LatitudeDelta of 0.5 on a 720-pixel-high
        // map with 72-pixel cells gives 0.05 degrees; the 1e-7 floor keeps the later divisors
        // nonzero.
        var latCell = Math.Max(region.LatitudeDelta * (cellPixelSize / mapHeight), 1e-7);
        var lonCell = Math.Max(region.LongitudeDelta * (cellPixelSize / mapWidth), 1e-7);

        // Photos up to 15% of the span beyond each visible edge are still clustered.
        var paddingLat = region.LatitudeDelta * 0.15;
        var paddingLon = region.LongitudeDelta * 0.15;
        var minLat = region.CenterLatitude - region.LatitudeDelta / 2 - paddingLat;
        var maxLat = region.CenterLatitude + region.LatitudeDelta / 2 + paddingLat;
        var minLon = region.CenterLongitude - region.LongitudeDelta / 2 - paddingLon;
        var maxLon = region.CenterLongitude + region.LongitudeDelta / 2 + paddingLon;

        var cells = new Dictionary<string, List<MediaItem>>(StringComparer.Ordinal);

        foreach (var item in items)
        {
            if (item.Latitude is not { } lat || item.Longitude is not { } lon)
                continue;
            if (lat < minLat || lat > maxLat || lon < minLon || lon > maxLon)
                continue;

            // Cells line up on whole multiples of the cell size in absolute coordinates, not from
            // the viewport edge. Floor rather than truncation puts negative coordinates in the
            // right cell, so -0.03 / 0.05 gives -1 and not 0.
            var ix = (int)Math.Floor(lon / lonCell);
            var iy = (int)Math.Floor(lat / latCell);
            // The cell key also becomes the cluster Id.
            var key = $"{ix}_{iy}";
            if (!cells.TryGetValue(key, out var bucket))
            {
                bucket = new List<MediaItem>();
                cells[key] = bucket;
            }

            bucket.Add(item);
        }

        var clusters = new List<MapPhotoCluster>(cells.Count);
        foreach (var (id, bucket) in cells)
        {
            if (bucket.Count == 0) continue;

            // Latitude and Longitude are non-null here because only items with both reach a
            // bucket.
            var ordered = bucket.OrderByDescending(i => i.CaptureDate).ToList();
            var avgLat = ordered.Average(i => i.Latitude!.Value);
            var avgLon = ordered.Average(i => i.Longitude!.Value);
            clusters.Add(new MapPhotoCluster
            {
                Id = id,
                Latitude = avgLat,
                Longitude = avgLon,
                Items = ordered
            });
        }

        // Cluster order follows the dictionary's enumeration order and is not sorted.
        return clusters;
    }

    /// <summary>Bounding region with modest padding, for fit-all map reset.</summary>
    public static MapCoordinateRegion? RegionFitting(IEnumerable<MediaItem> items, double paddingFactor = 1.8)
    {
        // Null marks that no located photo has been seen yet; the first one sets all four bounds.
        double? minLat = null, maxLat = null, minLon = null, maxLon = null;
        foreach (var item in items)
        {
            if (item.Latitude is not { } lat || item.Longitude is not { } lon)
                continue;
            minLat = minLat is null ? lat : Math.Min(minLat.Value, lat);
            maxLat = maxLat is null ? lat : Math.Max(maxLat.Value, lat);
            minLon = minLon is null ? lon : Math.Min(minLon.Value, lon);
            maxLon = maxLon is null ? lon : Math.Max(maxLon.Value, lon);
        }

        // Null is returned when no item has both coordinates.
        if (minLat is null || maxLat is null || minLon is null || maxLon is null)
            return null;

        var centerLat = (minLat.Value + maxLat.Value) / 2;
        var centerLon = (minLon.Value + maxLon.Value) / 2;
        // The span is widened by the padding factor, with a 0.012-degree minimum, so a single
        // photo (span 0) still gives a 0.012 × 0.012 region.
        var latDelta = Math.Max((maxLat.Value - minLat.Value) * paddingFactor, 0.012);
        var lonDelta = Math.Max((maxLon.Value - minLon.Value) * paddingFactor, 0.012);
        return new MapCoordinateRegion(centerLat, centerLon, latDelta, lonDelta);
    }

    /// <summary>Looser padding for the fit-all map reset.</summary>
    public static MapCoordinateRegion? RegionFittingAll(IEnumerable<MediaItem> items) =>
        RegionFitting(items, paddingFactor: 1.35);
}
