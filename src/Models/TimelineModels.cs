using System.Globalization;

namespace PhotoDriveViewer.Models;

/// <summary>The items of one calendar day on the timeline.</summary>
public sealed class DaySection
{
    public string Id { get; init; } = "";
    public DateTime Day { get; init; }
    public IReadOnlyList<MediaItem> Items { get; init; } = Array.Empty<MediaItem>();
}

/// <summary>A year, month or day tick of the timeline strip.</summary>
public sealed class TimelineMark
{
    public string Id { get; init; } = "";
    public TimelineMarkKind Kind { get; init; }
    public DateTime Day { get; init; }

    /// <summary>Id of the <see cref="DaySection"/> a click scrolls to.</summary>
    public string ScrollId { get; init; } = "";

    /// <summary>0 (newest) … 1 (oldest) along the strip.</summary>
    public double Position { get; init; }

    public string? YearLabel { get; init; }
}

public static class PhotoTimelineFormatting
{
    /// <summary>One stable id per calendar day.</summary>
    public static string DayId(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
