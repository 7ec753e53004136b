/*
 * Small enums for media type, grid column zoom steps, list filters, sidebar pages and timeline
 * mark granularity; SidebarDestination maps sidebar kinds onto list filters.
 */
namespace PhotoDriveViewer.Models;

public enum MediaKind
{
    Photo,
    Video
}

public enum GridZoomLevel
{
    Columns8,
    Columns5,
    Columns3
}

public enum MediaListFilter
{
    All,
    Photos,
    Videos,
    LivePhotos,
    Junk
}

public enum SidebarKind
{
    /// <summary>媒体仓库。</summary>
    Library,
    /// <summary>地图页。</summary>
    Map,
    /// <summary>照片。</summary>
    Photos,
    Videos,
    LivePhotos,
    /// <summary>垃圾箱。</summary>
    Junk
}

public enum TimelineMarkKind
{
    Year,
    Month,
    Day
}
