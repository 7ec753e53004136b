using PhotoDriveViewer.Models;

namespace PhotoDriveViewer.ViewModels;

/// <summary>One row of the sidebar: a library's own row (all its items) or one of its destinations.</summary>
public sealed class SidebarEntry
{
    public required PhotoLibrary Library { get; init; }
    public required SidebarDestination Destination { get; init; }
    public required string Label { get; init; }
    public required bool IsAvailable { get; init; }

    public bool IsLibraryRow => Destination.Kind == SidebarKind.Library;
}
