/*
 * Tests what the detail view shows about a photo. The first test reads a generated JPEG through
 * MediaMetadataReader and checks each labelled row. The other two resolve a place name through
 * FakeGeocoder, an HTTP server on a free loopback port. FakeGeocoder sets
 * PHOTODRIVEVIEWER_GEOCODER_URL to its own address so lookups reach it, records the path and query
 * of each request, and answers with a status and JSON chosen by the test's function. Because that
 * variable is process-wide, the class is in the Geocoder collection, whose tests xUnit does not
 * run in parallel.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PhotoDriveViewer.Localization;
using PhotoDriveViewer.Models;
using PhotoDriveViewer.Services;
using PhotoDriveViewer.ViewModels;

namespace PhotoDriveViewer.Tests;

/// <summary>The detail view's info panel: EXIF rows and the place name from a geocoder on loopback.</summary>
[Collection("Geocoder")]
public class DetailTests
{
    [Fact]
    public void PhotoInfoRowsComeFromItsExifAndLeaveOutWhatItLacks()
    {
        var path = Path.Combine(TestEnvironment.NewTempFolder("info"), "IMG_0100.jpg");
        // The EXIF carries camera, exposure, ISO, GPS and altitude but no lens, aperture or flash.
        // The final loop relies on that to show that an absent field gives no row at all, not an
        // empty one. The 640 × 480 dimensions come from the width and height arguments, not from
        // an EXIF field.
        TestMedia.WriteJpeg(path, new TestMedia.Exif(Make: "Canon", Model: "EOS R5", Exposure: (1, 250), Iso: 400,
            Latitude: 31.2304, Longitude: 121.4737, Altitude: 12.5), width: 640, height: 480);
        var item = new MediaItem { Path = path, Kind = MediaKind.Photo, CaptureDate = new DateTime(2024, 5, 1, 10, 0, 0) };

        // Rows are keyed by their localized label, so every lookup below goes through Loc.Text.
        // Two rows with the same label would make ToDictionary throw.
        var rows = MediaMetadataReader.Read(item).Rows.ToDictionary(r => r.Label, r => r.Value);

        Assert.Equal("IMG_0100.jpg", rows[Loc.Text("info.filename")]);
        Assert.Equal(Loc.Text("kind.photo"), rows[Loc.Text("info.kind")]);
        Assert.Equal("Canon", rows[Loc.Text("info.make")]);
        Assert.Equal("EOS R5", rows[Loc.Text("info.model")]);
        // The exposure pair (1, 250) is a numerator and a denominator, shown as "1/250 sec".
        Assert.Equal("1/250 sec", rows[Loc.Text("info.shutter")]);
        Assert.Equal("400", rows[Loc.Text("info.iso")]);
        Assert.Equal("640 × 480", rows[Loc.Text("info.dimensions")]);
        Assert.Equal("12.5 m", rows[Loc.Text("info.altitude")]);
        // The location is parsed back rather than compared as text, so the check does not depend
        // on how many decimals the reader prints. Rounding to four places recovers the written
        // 31.2304, 121.4737.
        Assert.True(MediaGps.TryParseLatLonPair(rows[Loc.Text("info.location")], out var lat, out var lon));
        Assert.Equal((31.2304, 121.4737), (Math.Round(lat, 4), Math.Round(lon, 4)));
        // The EXIF written here has no Taken value, so the capture time row shows the MediaItem's
        // CaptureDate formatted by Loc.
        Assert.Equal(Loc.FormatDateTime(item.CaptureDate), rows[Loc.Text("info.capture_time")]);
        // The key is passed as the assertion message, so a failure names the row that should have
        // been left out.
        foreach (var missing in new[] { "info.lens", "info.aperture", "info.flash", "info.duration", "info.codec" })
            Assert.False(rows.ContainsKey(Loc.Text(missing)), missing);
    }

    [Fact]
    public async Task TheLocationRowShowsThePlaceNameOnceFound()
    {
        var path = Path.Combine(TestEnvironment.NewTempFolder("place"), "IMG_0200.jpg");
        TestMedia.WriteJpeg(path, new TestMedia.Exif(Latitude: 39.9042, Longitude: 116.4074));
        var item = new MediaItem { Path = path, Kind = MediaKind.Photo, CaptureDate = DateTime.Now };
        // Every request gets the same answer. The row is expected to join country, state and town
        // in that order with " · " between them.
        using var geocoder = new FakeGeocoder(_ => (200, """{"address":{"country":"China","state":"Beijing","town":"Dongcheng"}}"""));

        var detail = new DetailViewModel(item, Guid.NewGuid(), () => { });
        // Awaiting LoadInfoAsync means the place lookup has finished before InfoRows is read, so
        // the row already holds the name rather than the coordinates.
        await detail.LoadInfoAsync();

        var location = detail.InfoRows.Single(r => r.Label == Loc.Text("info.location")).Value;
        Assert.Equal("China · Beijing · Dongcheng", location);
        // Assert.Single shows that one lookup sends exactly one request. The query carries the
        // coordinates as they were written into the EXIF.
        Assert.Contains("lat=39.9042&lon=116.4074", Assert.Single(geocoder.Requests));
    }

    [Fact]
    public async Task TheGeocoderTakesTheFirstFieldPresentAndGivesNullOtherwise()
    {
        // The answer is chosen by the lat= value in the query. Matching "lat=1&" with the
        // ampersand keeps lat=10 from matching. Latitude 1 gets several candidate fields, 2 gets
        // only region and city_district, 3 gets only a road, 5 stalls for 11 seconds, and anything
        // else, such as 4, gets HTTP 500.
        using var geocoder = new FakeGeocoder(query => query.Contains("lat=1&") switch
        {
            true => (200, """{"address":{"country":"X","province":"P","region":"R","municipality":"M","county":"C"}}"""),
            false when query.Contains("lat=2&") => (200, """{"address":{"region":"R","city_district":"D"}}"""),
            false when query.Contains("lat=3&") => (200, """{"address":{"road":"Main Street"}}"""),
            false when query.Contains("lat=5&") => Task.Delay(TimeSpan.FromSeconds(11)).ContinueWith(_ => (200, "{}")).Result,
            _ => (500, "{}")
        });

        // P is taken even though region R is also present, and M even though county C is. This
        // shows that the first field present in each preference list wins.
        Assert.Equal(new ReverseGeocoder.PlaceLabel("X", "P", "M"), await ReverseGeocoder.LookupAsync(1, 10));
        // With no country the first slot is null. Region fills the second slot when province is
        // absent, and city_district fills the third.
        Assert.Equal(new ReverseGeocoder.PlaceLabel(null, "R", "D"), await ReverseGeocoder.LookupAsync(2, 10));
        // A road alone fills no slot, so the result is null rather than an empty label. The 500
        // answer for latitude 4 also gives null.
        Assert.Null(await ReverseGeocoder.LookupAsync(3, 10));
        Assert.Null(await ReverseGeocoder.LookupAsync(4, 10));
        // Four lookups produced exactly four requests, one each.
        Assert.Equal(4, geocoder.Requests.Count);

        // Latitude 91 is out of range and (0, 0) is refused as well. The unchanged count shows
        // both are rejected before any request is sent.
        Assert.Null(await ReverseGeocoder.LookupAsync(91, 10));
        Assert.Null(await ReverseGeocoder.LookupAsync(0, 0));
        Assert.Equal(4, geocoder.Requests.Count);

        // A server that does not answer within the client's 10 seconds gives null as well.
        Assert.Null(await ReverseGeocoder.LookupAsync(5, 10));
    }

    /// <summary>A Nominatim-shaped server on loopback, reached through PHOTODRIVEVIEWER_GEOCODER_URL.</summary>
    private sealed class FakeGeocoder : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FakeGeocoder(Func<string, (int Status, string Json)> answer)
        {
            // Binding a TcpListener to port 0 makes the OS choose a free port. The port is read
            // and the probe stopped so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end in a slash. The environment variable gets the base
            // address without one.
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Environment.SetEnvironmentVariable("PHOTODRIVEVIEWER_GEOCODER_URL", $"http://127.0.0.1:{port}");
            // The serving loop runs on the thread pool and is never awaited. It answers one
            // request at a time, so the 11-second answer delays anything queued behind it.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // Close in Dispose makes GetContextAsync throw, which is how the loop ends.
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    var query = context.Request.Url!.PathAndQuery;
                    // Requests are added from a pool thread, so the add is done under a lock on
                    // the list.
                    lock (Requests) Requests.Add(query);
                    // The answer function runs before anything is written, so a slow answer delays
                    // the status line and body together.
                    var (status, json) = answer(query);
                    context.Response.StatusCode = status;
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Path and query of each request, in the order they arrived.
        /// </summary>
        public List<string> Requests { get; } = new();

        public void Dispose()
        {
            // The variable is cleared so tests that run later do not send lookups to a closed
            // listener.
            Environment.SetEnvironmentVariable("PHOTODRIVEVIEWER_GEOCODER_URL", null);
            _listener.Close();
        }
    }
}
