/*
 * Holds the record kept for each indexed photo or video, with a derived duration label and a
 * shallow copy, and decides from the file extension alone whether a path counts as a photo, a
 * video or neither.
 */
namespace PhotoDriveViewer.Models;

/// <summary>One indexed photo or video of a library (a Live Photo is its photo with the paired video).</summary>
public sealed class MediaItem
{
    public string Path { get; set; } = "";
    public MediaKind Kind { get; set; }
    public bool IsLivePhoto { get; set; }
    public string? LiveVideoPath { get; set; }
    public DateTime CaptureDate { get; set; }
    public double? DurationSeconds { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }

    /// <summary>EXIF orientation 1–8.</summary>
    public int Orientation { get; set; } = 1;

    /// <summary>Display rotation for video playback (0, 90, 180, 270).</summary>
    public int RotationDegrees { get; set; }

    public long FileSize { get; set; }
    public long LastWriteUtcTicks { get; set; }
    public bool MetadataComplete { get; set; }
    public string? CameraMake { get; set; }
    public string? CameraModel { get; set; }
    public string? Software { get; set; }
    public bool HasExposureParams { get; set; }
    public bool IsJunk { get; set; }
    public int JunkClassifierVersion { get; set; }

    /// <summary>m:ss, or h:mm:ss from an hour on; null without a duration.</summary>
    public string? DurationText
    {
        get
        {
            // Null, zero and negative durations all give null, so a photo or a video without a
            // read duration shows no label.
            if (DurationSeconds is not { } seconds || seconds <= 0) return null;
            // Rounding to whole seconds comes first, so 59.6 s shows as 1:00 rather than 0:59.
            var span = TimeSpan.FromSeconds(Math.Round(seconds));
            // Hours come from TotalHours, so spans past a day keep counting instead of wrapping:
            // 3725 s gives 1:02:05, while 125 s gives 2:05 with unpadded minutes.
            return span.TotalHours >= 1
                ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
                : $"{span.Minutes}:{span.Seconds:00}";
        }
    }

    /// <summary>
    /// Every property holds a value type or a string, so the memberwise copy shares nothing that
    /// can be changed through it.
    /// </summary>
    public MediaItem Clone() => (MediaItem)MemberwiseClone();
}

/// <summary>Which files the scanner takes, by extension.</summary>
public static class MediaFormat
{
    /// <summary>
    /// Matching ignores case, so IMG_0001.JPG and a.Heic both count as photos.
    /// </summary>
    private static readonly HashSet<string> PhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "webp", "heic", "heif",
        "dng", "cr2", "cr3", "nef", "arw", "orf", "rw2", "raf", "srw", "pef"
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "mov", "mp4", "m4v", "3gp", "avi", "mkv", "wmv"
    };

    public static MediaKind? KindFor(string path)
    {
        // GetExtension keeps the leading dot, which is trimmed to match the set entries; a name
        // without an extension matches neither set and gives null.
        var ext = System.IO.Path.GetExtension(path).TrimStart('.');
        if (PhotoExtensions.Contains(ext)) return MediaKind.Photo;
        if (VideoExtensions.Contains(ext)) return MediaKind.Video;
        return null;
    }
}
