/*
 * Holds display-ready metadata strings for one photo or video and turns them into labelled rows
 * for an info bar. Each label comes from Loc.Text with a fixed key. Only fields that contain
 * visible text become rows, in a fixed order: file details, then video details, then capture,
 * camera and location fields.
 */
using PhotoDriveViewer.Localization;

namespace PhotoDriveViewer.Services;

/// <summary>Displayable EXIF/XMP/QuickTime fields. Null means "not recorded".</summary>
public sealed class MediaMetadata
{
    /// <summary>
    /// FileName and KindLabel default to empty strings rather than null, but Rows still leaves them
    /// out while they are empty or whitespace, just as it does for the nullable fields.
    /// </summary>
    public string FileName { get; set; } = "";
    public string KindLabel { get; set; } = "";
    public string? FileSize { get; set; }
    public string? Dimensions { get; set; }
    public string? CaptureDate { get; set; }
    public string? CameraMake { get; set; }
    public string? CameraModel { get; set; }
    public string? Lens { get; set; }
    public string? FocalLength { get; set; }
    public string? Aperture { get; set; }
    public string? ShutterSpeed { get; set; }
    public string? Iso { get; set; }
    public string? Flash { get; set; }
    public string? WhiteBalance { get; set; }
    public string? Gps { get; set; }
    public string? Altitude { get; set; }
    public string? Duration { get; set; }
    public string? FrameRate { get; set; }
    public string? Codec { get; set; }

    /// <summary>Rows for the infobar, in display order; absent fields are omitted.</summary>
    public IReadOnlyList<Row> Rows
    {
        // A new list is built and the labels are looked up again on every read, so each access
        // reflects the current field values and returns a separate list.
        get
        {
            var result = new List<Row>();

            void Add(string label, string? value)
            {
                // Whitespace-only values also count as absent; for example, Iso = "  " produces no
                // ISO row.
                if (!string.IsNullOrWhiteSpace(value))
                    result.Add(new Row(label, value));
            }

            Add(Loc.Text("info.filename"), FileName);
            Add(Loc.Text("info.kind"), KindLabel);
            Add(Loc.Text("info.size"), FileSize);
            Add(Loc.Text("info.dimensions"), Dimensions);
            // The video fields come before the capture and camera fields, so a clip shows
            // duration, frame rate and codec right after its dimensions.
            Add(Loc.Text("info.duration"), Duration);
            Add(Loc.Text("info.framerate"), FrameRate);
            Add(Loc.Text("info.codec"), Codec);
            Add(Loc.Text("info.capture_time"), CaptureDate);
            Add(Loc.Text("info.make"), CameraMake);
            Add(Loc.Text("info.model"), CameraModel);
            Add(Loc.Text("info.lens"), Lens);
            Add(Loc.Text("info.focal_length"), FocalLength);
            Add(Loc.Text("info.aperture"), Aperture);
            Add(Loc.Text("info.shutter"), ShutterSpeed);
            Add(Loc.Text("info.iso"), Iso);
            Add(Loc.Text("info.flash"), Flash);
            Add(Loc.Text("info.white_balance"), WhiteBalance);
            Add(Loc.Text("info.location"), Gps);
            Add(Loc.Text("info.altitude"), Altitude);
            return result;
        }
    }

    /// <summary>
    /// Label holds the localized text, and Value holds the field's string exactly as stored.
    /// </summary>
    public sealed record Row(string Label, string Value);
}
