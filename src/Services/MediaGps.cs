/*
 * Turns location text into latitude and longitude, from either ISO 6709 signed-number strings or
 * comma-separated pairs, and rejects out-of-range or zero points. TryParseLatLonPair tries the ISO
 * form first and falls back to splitting on commas.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PhotoDriveViewer.Services;

public static partial class MediaGps
{
    /// <summary>Parses ISO 6709 locations such as +39.0568+117.6890/ used by iPhone video metadata.</summary>
    [GeneratedRegex(@"^([+-]\d+(?:\.\d+)?)([+-]\d+(?:\.\d+)?)(?:[+-]\d+(?:\.\d+)?)?/?", RegexOptions.CultureInvariant)]
    private static partial Regex Iso6709Regex();

    public static bool TryParseIso6709(string? text, out double latitude, out double longitude)
    {
        // Both outputs start at zero, but a failed call may leave a parsed latitude behind.
        latitude = 0;
        longitude = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Group 1 is the latitude and group 2 the longitude; an optional altitude is matched but
        // not captured, and any text after the match is ignored. For example,
        // "+39.0568+117.6890+012.3/" gives 39.0568 and 117.6890.
        var match = Iso6709Regex().Match(text.Trim());
        if (!match.Success) return false;
        if (!double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out latitude))
            return false;
        if (!double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
            return false;

        return IsValid(latitude, longitude);
    }

    /// <summary>Accepts "39.05, 117.69" or ISO 6709 with optional altitude suffix.</summary>
    public static bool TryParseLatLonPair(string? text, out double latitude, out double longitude)
    {
        latitude = 0;
        longitude = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        if (TryParseIso6709(text, out latitude, out longitude))
            return true;

        // Only the first two comma-separated parts are used.
        var parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2) return false;

        // The invariant culture is tried first, then the current culture.
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude) &&
            !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.CurrentCulture, out latitude))
            return false;
        if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude) &&
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.CurrentCulture, out longitude))
            return false;

        return IsValid(latitude, longitude);
    }

    /// <summary>
    /// A point within 1e-9 of (0, 0) counts as invalid.
    /// </summary>
    public static bool IsValid(double latitude, double longitude) =>
        latitude is >= -90 and <= 90 &&
        longitude is >= -180 and <= 180 &&
        !(Math.Abs(latitude) < 1e-9 && Math.Abs(longitude) < 1e-9);
}
