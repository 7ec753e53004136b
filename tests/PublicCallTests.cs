/*
 * Checks calculations that use no files or network: fitting a map region around located photos and
 * clustering them for a map size, parsing GPS text in ISO 6709 form or as a "lat, lon" pair with
 * range checks, and the coarse time-left phrase shown during a transfer.
 */
using PhotoDriveViewer.Models;
using PhotoDriveViewer.P2P.Protocol;
using PhotoDriveViewer.Services;

namespace PhotoDriveViewer.Tests;

/// <summary>Map clustering and fitting regions, GPS text parsing, the transfer time estimate.</summary>
public class PublicCallTests
{
    /// <summary>
    /// The path combines the coordinates and the day, so items built with different arguments get
    /// different paths.
    /// </summary>
    private static MediaItem At(double? latitude, double? longitude, int day = 1) => new()
    {
        Path = $"{latitude},{longitude},{day}.jpg",
        CaptureDate = new DateTime(2024, 1, day),
        Latitude = latitude,
        Longitude = longitude
    };

    [Fact]
    public void NearbyPhotosShareAClusterAndTheRegionFitsThemAll()
    {
        var items = new[] { At(39.900, 116.400, 1), At(39.901, 116.401, 2), At(31.23, 121.47), At(null, null) };
        // Only located items count. Latitudes run from 31.23 to 39.901, giving a centre of 35.5655
        // and a span of 8.671. Longitudes run from 116.4 to 121.47, giving a centre of 118.935.
        // The span is widened by a factor of 1.8.
        var region = MapPhotoClusterer.RegionFitting(items)!.Value;
        Assert.Equal(35.5655, region.CenterLatitude, 6);
        Assert.Equal(118.935, region.CenterLongitude, 6);
        Assert.Equal(8.671 * 1.8, region.LatitudeDelta, 6);

        // The two Beijing points, a thousandth of a degree apart, share one cluster on an 800 ×
        // 600 map, and the Shanghai point stands alone.
        var clusters = MapPhotoClusterer.Cluster(items, region, mapWidth: 800, mapHeight: 600);
        Assert.Equal(new[] { 1, 2 }, clusters.Select(c => c.Items.Count).Order());
        var beijing = clusters.Single(c => c.Items.Count == 2);
        // The day-2 photo comes first in the cluster. The cluster's latitude is the mean of its
        // members, 39.9005.
        Assert.Equal(new DateTime(2024, 1, 2), beijing.Items[0].CaptureDate);
        Assert.Equal(39.9005, beijing.Latitude, 6);

        // A region with zero latitude span yields no clusters at all.
        Assert.Empty(MapPhotoClusterer.Cluster(items, region with { LatitudeDelta = 0 }, 800, 600));
        // An item with a longitude but no latitude counts as unlocated, so there is no region to
        // fit.
        Assert.Null(MapPhotoClusterer.RegionFitting(new[] { At(null, 1) }));
    }

    [Fact]
    public void GpsTextIsParsedFromIso6709OrAPairAndCheckedForRange()
    {
        // Signed latitude, signed longitude and altitude, ending in a slash. Only the two
        // coordinates are returned.
        Assert.True(MediaGps.TryParseIso6709("+39.0568+117.6890+012.500/", out var lat, out var lon));
        Assert.Equal((39.0568, 117.6890), (lat, lon));
        Assert.True(MediaGps.TryParseLatLonPair("-33.8688, 151.2093", out lat, out lon));
        Assert.Equal((-33.8688, 151.2093), (lat, lon));
        // Latitude 95 is out of range, (0, 0) is refused as well, and space-separated numbers
        // without signs are not accepted as ISO 6709.
        Assert.False(MediaGps.TryParseLatLonPair("95, 10", out _, out _));
        Assert.False(MediaGps.TryParseLatLonPair("0, 0", out _, out _));
        Assert.False(MediaGps.TryParseIso6709("39.05 117.69", out _, out _));
    }

    [Fact]
    public void TheTimeLeftAppearsAfterTheWarmupAsACoarsePhrase()
    {
        var estimator = new TransferEtaEstimator();
        var start = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        const long mb = 1024 * 1024;
        TransferProgress At(long bytes) => new() { TotalByteCount = 100 * mb, CompletedByteCount = bytes, TotalAssetCount = 10 };

        // There is no estimate during the warm-up: at 0, 1 and 2 seconds the result is null.
        Assert.Null(estimator.Update(At(0), start));
        Assert.Null(estimator.Update(At(1 * mb), start.AddSeconds(1)));
        Assert.Null(estimator.Update(At(2 * mb), start.AddSeconds(2)));
        // 96 MB left at 1 MB/s.
        Assert.Equal("About 2 minutes left", estimator.Update(At(4 * mb), start.AddSeconds(4)));

        // Phrase is coarser than the estimate: 24 minutes reads as 25, and 110 minutes as 2 hours.
        Assert.Equal("Less than a minute left", TransferEtaEstimator.Phrase(TimeSpan.FromSeconds(20)));
        Assert.Equal("About 25 minutes left", TransferEtaEstimator.Phrase(TimeSpan.FromMinutes(24)));
        Assert.Equal("About 2 hours left", TransferEtaEstimator.Phrase(TimeSpan.FromMinutes(110)));
    }
}
