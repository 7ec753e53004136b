/*
 * Holds each library's media item list in a thread-safe dictionary keyed by library id. Set stores
 * a new list of cloned items and replaces any earlier entry, while TryGet hands back that stored
 * list.
 */
using PhotoDriveViewer.Models;

namespace PhotoDriveViewer.Services;

/// <summary>进程内资源库时间轴缓存：相册页切换不重新打开 db 读全表。</summary>
public static class LibrarySessionCache
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, IReadOnlyList<MediaItem>> Cache = new();

    public static bool TryGet(Guid libraryId, out IReadOnlyList<MediaItem> items)
        => Cache.TryGetValue(libraryId, out items!);

    public static void Set(Guid libraryId, IReadOnlyList<MediaItem> items)
        => Cache[libraryId] = items.Select(i => i.Clone()).ToList();

    public static void Remove(Guid libraryId) => Cache.TryRemove(libraryId, out _);

    public static void Clear() => Cache.Clear();
}
