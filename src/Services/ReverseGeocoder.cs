/*
 * Turns a latitude/longitude pair into a country, province and city label by querying the
 * Nominatim reverse endpoint. An environment variable can point the query at another server. One
 * shared HttpClient with a 10-second timeout and a fixed User-Agent serves every call. Each
 * request asks for the user's language and reads the JSON address object, taking the first
 * non-blank candidate field for each level. Any failure other than the caller's own cancellation
 * yields null.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using PhotoDriveViewer.Localization;

namespace PhotoDriveViewer.Services;

/// <summary>
/// 坐标 → 行政区划。注意必须是把坐标解析成行政区的地理编码，而不是坐标格式化器。
/// 使用 Nominatim 公共端点，本机 HttpClient 常驻；失败、超时或 offline 视为尚未解析，返回 null。
/// </summary>
public static class ReverseGeocoder
{
    /// <summary>
    /// Created once and reused for the whole process rather than per lookup.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent", "PhotoDriveViewer/1.0 (local photo library; offline-first)");
        return client;
    }

    /// <summary>反向地理编码结果：国家 / 省 / 市。</summary>
    public sealed record PlaceLabel(string? Country, string? Province, string? City)
    {
        /// <summary>存储与展示格式；本地化由展示层在读取时做。</summary>
        public string Format()
        {
            // Blank parts are skipped and the rest trimmed. For example, (" Japan", null, "Tokyo")
            // gives "Japan", the separator, then "Tokyo", and an all-blank label formats to an
            // empty string.
            var parts = new List<string>(3);
            if (!string.IsNullOrWhiteSpace(Country)) parts.Add(Country.Trim());
            if (!string.IsNullOrWhiteSpace(Province)) parts.Add(Province.Trim());
            if (!string.IsNullOrWhiteSpace(City)) parts.Add(City.Trim());
            return string.Join(Loc.PlaceSeparator, parts);
        }
    }

    public static async Task<PlaceLabel?> LookupAsync(double latitude, double longitude, CancellationToken cancellationToken = default)
    {
        // Invalid coordinates return null without any network call.
        if (!MediaGps.IsValid(latitude, longitude)) return null;

        // Invariant culture keeps a dot as the decimal mark, and the format keeps at most six
        // decimals without trailing zeros; for example, 31.2300001 becomes "31.23".
        var lat = latitude.ToString("0.######", CultureInfo.InvariantCulture);
        var lon = longitude.ToString("0.######", CultureInfo.InvariantCulture);
        // zoom=10 asks for city-level detail, and addressdetails=1 asks for the address breakdown
        // read below.
        var url = WithServerSetting($"https://nominatim.openstreetmap.org/reverse?format=jsonv2&lat={lat}&lon={lon}&zoom=10&addressdetails=1");

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("Accept-Language", Loc.AcceptLanguage);
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Any non-success status code gives null.
            if (!response.IsSuccessStatusCode) return null;

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!document.RootElement.TryGetProperty("address", out var address)) return null;

            var country = GetString(address, "country");
            // Each level takes the first non-blank candidate in order. For example, an address
            // with only "town" and "county" yields the town as the city.
            var province = GetString(address, "state") ?? GetString(address, "province") ?? GetString(address, "region");
            var city = GetString(address, "city") ?? GetString(address, "town") ?? GetString(address, "municipality")
                       ?? GetString(address, "county") ?? GetString(address, "city_district");

            // An address object with none of these fields counts as unresolved.
            if (country is null && province is null && city is null) return null;
            return new PlaceLabel(country, province, city);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's cancellation propagates. An HttpClient timeout also raises
            // OperationCanceledException, but with the caller's token not cancelled it reaches the
            // catch below and returns null.
            throw;
        }
        catch
        {
            // 离线或网络异常：保持 null，不写入回退字符串。
            return null;
        }
    }

    /// <summary>
    /// The environment variable PHOTODRIVEVIEWER_GEOCODER_URL, when set, replaces the scheme, host and
    /// port of the address (a local Nominatim stand-in, say); path and query stay.
    /// </summary>
    private static string WithServerSetting(string url)
    {
        // An unset or non-absolute value leaves the URL unchanged; otherwise only scheme, host and
        // port are swapped.
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable("PHOTODRIVEVIEWER_GEOCODER_URL"), UriKind.Absolute, out var server))
            return url;
        return new UriBuilder(url) { Scheme = server.Scheme, Host = server.Host, Port = server.Port }.Uri.ToString();
    }

    private static string? GetString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value)) return null;
        // GetString throws for a non-string JSON value, and the caller's catch turns that into a
        // null result.
        var s = value.GetString();
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
