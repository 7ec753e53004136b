/*
 * Identifies one sidebar entry as a sidebar kind paired with a library Guid. Equality and hashing
 * use both, so two instances for the same page compare equal. Id builds a string key from the kind
 * and library, and ListFilter gives the media filter a page applies. The static factories create
 * each kind.
 */
namespace PhotoDriveViewer.Models;

public sealed class SidebarDestination : IEquatable<SidebarDestination>
{
    public required SidebarKind Kind { get; init; }
    public required Guid LibraryId { get; init; }

    /// <summary>
    /// Each kind gets a fixed prefix; LivePhotos, for example, gives "live-" followed by the Guid.
    /// Any other enum value falls back to the kind's name.
    /// </summary>
    public string Id => Kind switch
    {
        SidebarKind.Library => $"library-{LibraryId}",
        SidebarKind.Map => $"map-{LibraryId}",
        SidebarKind.Photos => $"photos-{LibraryId}",
        SidebarKind.Videos => $"videos-{LibraryId}",
        SidebarKind.LivePhotos => $"live-{LibraryId}",
        SidebarKind.Junk => $"junk-{LibraryId}",
        _ => $"{Kind}-{LibraryId}"
    };

    /// <summary>
    /// Library, Map and any other kind fall back to All.
    /// </summary>
    public MediaListFilter ListFilter => Kind switch
    {
        SidebarKind.Photos => MediaListFilter.Photos,
        SidebarKind.Videos => MediaListFilter.Videos,
        SidebarKind.LivePhotos => MediaListFilter.LivePhotos,
        SidebarKind.Junk => MediaListFilter.Junk,
        _ => MediaListFilter.All
    };

    public static SidebarDestination Library(Guid id) => new() { Kind = SidebarKind.Library, LibraryId = id };
    public static SidebarDestination Map(Guid id) => new() { Kind = SidebarKind.Map, LibraryId = id };
    public static SidebarDestination Photos(Guid id) => new() { Kind = SidebarKind.Photos, LibraryId = id };
    public static SidebarDestination Videos(Guid id) => new() { Kind = SidebarKind.Videos, LibraryId = id };
    public static SidebarDestination LivePhotos(Guid id) => new() { Kind = SidebarKind.LivePhotos, LibraryId = id };
    public static SidebarDestination Junk(Guid id) => new() { Kind = SidebarKind.Junk, LibraryId = id };

    public bool Equals(SidebarDestination? other) =>
        other is not null && Kind == other.Kind && LibraryId == other.LibraryId;

    public override bool Equals(object? obj) => Equals(obj as SidebarDestination);

    public override int GetHashCode() => HashCode.Combine(Kind, LibraryId);
}
