/*
 * Resolves every on-disk location the app uses, all under a per-user LocalApplicationData folder.
 * Each library's data sits in a folder named by its GUID. LibraryDir, and so IndexDb and
 * TimelineCache, and ThumbnailCacheDir create their directory on each call, so a returned path can
 * be written to at once.
 */
using System.IO;

namespace PhotoDriveViewer.Services;

/// <summary>应用数据存放位置：%LOCALAPPDATA%\PhotoDriveViewer</summary>
public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PhotoDriveViewer");

    public static string LibrariesJson => Path.Combine(Root, "libraries.json");

    public static string LibraryDir(Guid libraryId)
    {
        var dir = Path.Combine(Root, "Libraries", libraryId.ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string IndexDb(Guid libraryId) => Path.Combine(LibraryDir(libraryId), "index.db");

    public static string TimelineCache(Guid libraryId, string filterKey = "all")
        => Path.Combine(LibraryDir(libraryId), $"timeline.{filterKey}.cache.json");

    public static string ThumbnailCacheDir
    {
        get
        {
            var dir = Path.Combine(Root, "Cache", "Thumbs");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static void EnsureRoot() => Directory.CreateDirectory(Root);

    public static void DeleteLibraryData(Guid libraryId)
    {
        try
        {
            // The path is rebuilt here instead of calling LibraryDir, which would create the
            // folder just before deleting it. Failures, such as a locked file, are swallowed.
            var dir = Path.Combine(Root, "Libraries", libraryId.ToString("N"));
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch { /* 忽略删除失败 */ }
    }
}
