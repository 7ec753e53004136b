// Stand-in for the Nominatim reverse-geocoding server (nominatim.openstreetmap.org), which the
// detail view's info panel asks for the place name of a photo's coordinates. It serves
// GET /reverse?format=jsonv2&lat=…&lon=… on 127.0.0.1 and answers the nearest place of its own
// small table of real places, or Nominatim's "Unable to geocode" when that place is farther than
// about 50 km. Point the program at it with PHOTODRIVEVIEWER_GEOCODER_URL=http://127.0.0.1:<port>.
//
//   dotnet run --project stubs/Geocoder -- <port>

using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length != 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/Geocoder -- <port>");
    return 2;
}

const double MaximumDistanceKm = 50;
var places = new (string City, string State, string Country, double Latitude, double Longitude)[]
{
    ("Beijing", "Beijing", "China", 39.9042, 116.4074),
    ("Shanghai", "Shanghai", "China", 31.2304, 121.4737),
    ("Guangzhou", "Guangdong", "China", 23.1291, 113.2644),
    ("Shenzhen", "Guangdong", "China", 22.5431, 114.0579),
    ("Chengdu", "Sichuan", "China", 30.5728, 104.0668),
    ("Hangzhou", "Zhejiang", "China", 30.2741, 120.1551),
    ("Tianjin", "Tianjin", "China", 39.3434, 117.3616),
    ("Xi'an", "Shaanxi", "China", 34.3416, 108.9398),
    ("Hong Kong", "Hong Kong", "China", 22.3193, 114.1694),
    ("Tokyo", "Tokyo", "Japan", 35.6762, 139.6503),
    ("Osaka", "Osaka", "Japan", 34.6937, 135.5023),
    ("Seoul", "Seoul", "South Korea", 37.5665, 126.9780),
    ("Singapore", "Singapore", "Singapore", 1.3521, 103.8198),
    ("Bangkok", "Bangkok", "Thailand", 13.7563, 100.5018),
    ("Sydney", "New South Wales", "Australia", -33.8688, 151.2093),
    ("London", "England", "United Kingdom", 51.5072, -0.1276),
    ("Paris", "Île-de-France", "France", 48.8566, 2.3522),
    ("Berlin", "Berlin", "Germany", 52.5200, 13.4050),
    ("Rome", "Lazio", "Italy", 41.9028, 12.4964),
    ("Madrid", "Community of Madrid", "Spain", 40.4168, -3.7038),
    ("New York", "New York", "United States", 40.7128, -74.0060),
    ("San Francisco", "California", "United States", 37.7749, -122.4194),
    ("Los Angeles", "California", "United States", 34.0522, -118.2437),
    ("Vancouver", "British Columbia", "Canada", 49.2827, -123.1207),
    ("Rio de Janeiro", "Rio de Janeiro", "Brazil", -22.9068, -43.1729),
    ("Cape Town", "Western Cape", "South Africa", -33.9249, 18.4241),
    ("Reykjavík", "Capital Region", "Iceland", 64.1466, -21.9426),
};

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Geocoder stand-in on http://127.0.0.1:{port}/reverse; Ctrl+C stops it.");

while (listener.IsListening)
{
    var context = await listener.GetContextAsync();
    var query = context.Request.QueryString;
    object answer;
    // Any path other than /reverse gets this same 400 missing-parameter answer here. The format
    // parameter is never read, so every reply has this one JSON shape, whatever format Nominatim
    // would have been asked for.
    if (context.Request.Url?.AbsolutePath != "/reverse" ||
        !double.TryParse(query["lat"], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) ||
        !double.TryParse(query["lon"], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
    {
        context.Response.StatusCode = 400;
        answer = new { error = new { code = 400, message = "Parameter 'lat' and 'lon' are required." } };
    }
    else
    {
        var nearest = places.MinBy(p => DistanceKm(lat, lon, p.Latitude, p.Longitude));
        // A much smaller answer than Nominatim's jsonv2 reply, which also carries fields such as
        // place_id, category and type. The lat and lon here are the table city's own coordinates,
        // not those of a found object.
        answer = DistanceKm(lat, lon, nearest.Latitude, nearest.Longitude) > MaximumDistanceKm
            ? new { error = "Unable to geocode" }
            : new
            {
                lat = nearest.Latitude.ToString(CultureInfo.InvariantCulture),
                lon = nearest.Longitude.ToString(CultureInfo.InvariantCulture),
                display_name = $"{nearest.City}, {nearest.State}, {nearest.Country}",
                address = new { city = nearest.City, state = nearest.State, country = nearest.Country }
            };
    }

    var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
    context.Response.ContentType = "application/json; charset=utf-8";
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.PathAndQuery} -> {context.Response.StatusCode}");
}

return 0;

// Great-circle distance on a sphere of the Earth's mean radius.
static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
{
    static double Radians(double degrees) => degrees * Math.PI / 180;
    var dLat = Radians(lat2 - lat1);
    var dLon = Radians(lon2 - lon1);
    var a = Math.Pow(Math.Sin(dLat / 2), 2) +
            Math.Cos(Radians(lat1)) * Math.Cos(Radians(lat2)) * Math.Pow(Math.Sin(dLon / 2), 2);
    return 6371 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
}
