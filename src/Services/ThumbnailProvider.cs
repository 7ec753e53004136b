/*
 * Supplies thumbnails for media items from three tiers: an in-memory LRU of at most CacheLimit
 * entries, the disk cache, and fresh decoding. GetAsync checks memory first, then joins or starts
 * a single shared load per key through _inflight. LoadCoreAsync tries disk, then decodes photos
 * through WIC with a shell fallback, and videos through a frame grabber, the shell, embedded
 * artwork and finally a drawn placeholder, and saves the result to disk. Semaphores cap concurrent
 * work for each decoder. _lruGate guards _map and _lru together so both hold the same keys.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoDriveViewer.Models;

namespace PhotoDriveViewer.Services;

public sealed class ThumbnailProvider
{
    public static ThumbnailProvider Shared { get; } = new();

    /// <summary>Raised when a path is removed from the memory cache (e.g. after refresh).</summary>
    public event Action<string>? PathInvalidated;

    private const int CacheLimit = 280;

    private readonly object _lruGate = new();
    /// <summary>
    /// Each entry keeps its list node, so a hit can move to the front without a search; keys
    /// compare without regard to case.
    /// </summary>
    private readonly Dictionary<string, (LinkedListNode<string> Node, ImageSource Image)> _map =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<string> _lru = new();
    /// <summary>
    /// Holds the running load for each key, so concurrent requests for the same thumbnail await one
    /// task instead of decoding twice.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<ImageSource?>> _inflight =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caps: four photo decodes queued on the decode STA, two shell extractions and one video frame
    /// grab at a time.
    /// </summary>
    private readonly SemaphoreSlim _wicGate = new(4, 4);
    private readonly SemaphoreSlim _shellGate = new(2, 2);
    private readonly SemaphoreSlim _videoFrameGate = new(1, 1);
    private int _videoGrabCount;

    public ImageSource? GetCached(MediaItem item, int pixelSize)
    {
        var key = CacheKey(item, pixelSize);
        lock (_lruGate)
        {
            if (!_map.TryGetValue(key, out var entry))
                return null;
            TouchLru_NoLock(entry.Node);
            return entry.Image;
        }
    }


    public void InvalidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        lock (_lruGate)
        {
            // Cache keys start with the path followed by "|", so this prefix removes every size
            // and fingerprint variant of that path.
            var prefix = path + "|";
            List<string>? removeKeys = null;
            // Keys are collected first because the dictionary cannot be changed while it is being
            // enumerated.
            foreach (var key in _map.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    removeKeys ??= new List<string>();
                    removeKeys.Add(key);
                }
            }

            if (removeKeys is not null)
            {
                foreach (var key in removeKeys)
                {
                    if (_map.TryGetValue(key, out var entry))
                    {
                        _map.Remove(key);
                        _lru.Remove(entry.Node);
                    }
                }
            }
        }

        // Subscribers are notified outside the lock; only memory entries are dropped, and the disk
        // files stay.
        PathInvalidated?.Invoke(path);
    }

    public Task<ImageSource?> GetAsync(MediaItem item, int pixelSize, CancellationToken cancellationToken = default)
        => GetAsync(item, pixelSize, cacheInMemory: true, cancellationToken);

    public async Task<ImageSource?> GetAsync(
        MediaItem item,
        int pixelSize,
        bool cacheInMemory,
        CancellationToken cancellationToken = default)
    {
        var key = CacheKey(item, pixelSize);

        if (cacheInMemory)
        {
            var inMemory = GetCached(item, pixelSize);
            if (inMemory is not null) return inMemory;
        }
        else if (ThumbnailDiskCache.Exists(item, pixelSize))
        {
            // A null here means "nothing to do" for a preheat caller, not a failure.
            return null; // preheat: already on disk from last session
        }

        // The in-flight key ignores cacheInMemory, so when a preheat and a display request
        // overlap, the first caller's choice decides whether the result enters memory.
        var task = _inflight.GetOrAdd(key, _ => LoadCoreAsync(item, pixelSize, key, cacheInMemory));

        try
        {
            if (cancellationToken.CanBeCanceled && !task.IsCompleted)
            {
                // The caller stops waiting when its token fires, but the shared load keeps running
                // for other waiters and still fills the caches. Asynchronous continuations keep
                // the wake-up from running inside the Register callback.
                var abort = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
                using var reg = cancellationToken.Register(() => abort.TrySetResult(null));
                var winner = await Task.WhenAny(task, abort.Task).ConfigureAwait(false);
                if (winner != task) cancellationToken.ThrowIfCancellationRequested();
            }

            return await task.ConfigureAwait(false);
        }
        finally
        {
            // LoadCoreAsync also removes the entry, so either path clears a finished load.
            if (task.IsCompleted)
                _inflight.TryRemove(key, out _);
        }
    }

    private async Task<ImageSource?> LoadCoreAsync(MediaItem item, int pixelSize, string key, bool cacheInMemory)
    {
        try
        {
            // Checked again because an earlier load for this key may have filled memory after
            // GetAsync looked.
            if (cacheInMemory)
            {
                var memory = GetCached(item, pixelSize);
                if (memory is not null) return memory;
            }

            var disk = await StaWorkQueue.Decode
                .RunAsync(() => ThumbnailDiskCache.TryLoad(item, pixelSize))
                .ConfigureAwait(false);
            if (disk is not null)
            {
                if (cacheInMemory) Remember(key, disk);
                return disk;
            }

            var image = item.Kind switch
            {
                MediaKind.Photo => await DecodePhotoAsync(item, pixelSize).ConfigureAwait(false),
                MediaKind.Video => await DecodeVideoAsync(item, pixelSize).ConfigureAwait(false),
                _ => null
            };

            if (image is not null)
            {
                // For display, the disk save is fire-and-forget so the image returns at once; a
                // preheat awaits the save, so its job ends only after the file is written.
                if (cacheInMemory)
                {
                    Remember(key, image);
                    _ = StaWorkQueue.Decode.RunAsync(() =>
                    {
                        ThumbnailDiskCache.TrySave(image, item, pixelSize);
                        return 0;
                    });
                }
                else
                {
                    await StaWorkQueue.Decode
                        .RunAsync(() =>
                        {
                            ThumbnailDiskCache.TrySave(image, item, pixelSize);
                            return 0;
                        })
                        .ConfigureAwait(false);
                }
            }

            return image;
        }
        catch
        {
            // Any failure yields null, which is neither remembered nor saved, so a later request
            // tries again.
            return null;
        }
        finally
        {
            _inflight.TryRemove(key, out _);
        }
    }

    private async Task<ImageSource?> DecodePhotoAsync(MediaItem item, int pixelSize)
    {
        // Example: a request for 1000 decodes at 640, and one for 16 decodes at 32.
        pixelSize = Math.Clamp(pixelSize, 32, 640);

        // Gate what we enqueue on the decode STA.
        await _wicGate.WaitAsync().ConfigureAwait(false);
        ImageSource? wic;
        try
        {
            wic = await StaWorkQueue.Decode
                .RunAsync(() => MediaOrientation.LoadOrientedPhoto(item.Path, pixelSize, item.Orientation))
                .ConfigureAwait(false);
        }
        finally
        {
            _wicGate.Release();
        }

        if (wic is not null) return wic;

        // Used only when WIC returns null; the shell result is flattened at the clamped size.
        var shell = await TryShellLimitedAsync(item.Path, pixelSize).ConfigureAwait(false);
        return shell is null ? null : BitmapFlatten.Materialize(shell, pixelSize);
    }

    private async Task<ImageSource?> DecodeVideoAsync(MediaItem item, int pixelSize)
    {
        ImageSource? image = null;

        await _videoFrameGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Frame size: a pixelSize of 120 grabs at 180, and 800 grabs at 512.
            image = await VideoFrameGrabber
                .TryGrabAsync(item.Path, Math.Clamp(Math.Max(pixelSize, 180), 64, 512))
                .ConfigureAwait(false);

            // FrameGrabber allocates a lot of WIC/COM temps — collect periodically.
            if (Interlocked.Increment(ref _videoGrabCount) % 24 == 0)
                GC.Collect(2, GCCollectionMode.Optimized, blocking: false, compacting: false);
        }
        finally
        {
            _videoFrameGate.Release();
        }

        // The shell fallback asks for at least 256, clamped to 512, so a pixelSize of 120 requests
        // 256.
        image ??= await TryShellLimitedAsync(item.Path, Math.Clamp(Math.Max(pixelSize, 256), 64, 512)).ConfigureAwait(false);

        // The placeholder never returns null, so image is set from here on.
        image ??= await StaWorkQueue.Decode
            .RunAsync(() => TryEmbeddedArtwork(item.Path, pixelSize) ?? DecodeVideoPlaceholder(item, pixelSize))
            .ConfigureAwait(false);

        // Quarter-turn rotations are applied on the decode queue before flattening to at least 180
        // pixels; any other value, including 0, is only flattened, on the current thread.
        if (item.RotationDegrees is 90 or 180 or 270)
        {
            image = await StaWorkQueue.Decode.RunAsync(() =>
                BitmapFlatten.Materialize(
                    MediaOrientation.ApplyRotationDegrees(image, item.RotationDegrees),
                    Math.Max(pixelSize, 180)))
                .ConfigureAwait(false);
        }
        else
        {
            image = BitmapFlatten.Materialize(image, Math.Max(pixelSize, 180));
        }

        return image;
    }

    private async Task<ImageSource?> TryShellLimitedAsync(string path, int pixelSize)
    {
        await _shellGate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await ShellThumbnailExtractor.GetThumbnailAsync(path, pixelSize).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
        finally
        {
            _shellGate.Release();
        }
    }

    private void Remember(string key, ImageSource image)
    {
        lock (_lruGate)
        {
            // An existing key gets the new image and moves to the front; a new key is added at the
            // front.
            if (_map.TryGetValue(key, out var existing))
            {
                _map[key] = (existing.Node, image);
                TouchLru_NoLock(existing.Node);
            }
            else
            {
                var node = _lru.AddFirst(key);
                _map[key] = (node, image);
            }

            // Eviction trims from the tail, so adding the 281st distinct key drops the least
            // recently touched one.
            while (_map.Count > CacheLimit)
            {
                var last = _lru.Last;
                if (last is null) break;
                _map.Remove(last.Value);
                _lru.RemoveLast();
            }
        }
    }

    /// <summary>Caller must hold <see cref="_lruGate"/>. O(1) — moves node to MRU front.</summary>
    private void TouchLru_NoLock(LinkedListNode<string> node)
    {
        // A node not in _lru is skipped, since LinkedList.Remove throws for it; a node that is
        // already first needs no move.
        if (!ReferenceEquals(node.List, _lru) || ReferenceEquals(_lru.First, node))
            return;
        _lru.Remove(node);
        _lru.AddFirst(node);
    }

    private static ImageSource? TryEmbeddedArtwork(string path, int pixelSize)
    {
        try
        {
            // TagLib reads the first embedded picture from the file's tags; a file with no picture
            // or an empty one gives null.
            using var tfile = TagLib.File.Create(path);
            var picture = tfile.Tag.Pictures?.FirstOrDefault();
            if (picture?.Data is null || picture.Data.Count == 0)
                return null;

            // The stream can be disposed on return because OnLoad decodes everything during
            // EndInit; the decode width is held to at least 32.
            using var ms = new MemoryStream(picture.Data.Data);
            var decoded = new BitmapImage();
            decoded.BeginInit();
            decoded.StreamSource = ms;
            decoded.DecodePixelWidth = Math.Max(32, pixelSize);
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.EndInit();
            decoded.Freeze();
            return BitmapFlatten.Materialize(decoded, pixelSize);
        }
        catch
        {
            return null;
        }
    }

    private static ImageSource DecodeVideoPlaceholder(MediaItem item, int pixelSize)
    {
        // Example: a pixelSize of 180 gives a 180×180 dark square with centered 22.5-unit text
        // showing the duration or "VIDEO".
        var size = Math.Max(32, pixelSize);
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawRectangle(
                new SolidColorBrush(Color.FromRgb(40, 40, 44)),
                null,
                new Rect(0, 0, size, size));

            var typeface = new Typeface("Segoe UI");
            var text = new FormattedText(
                item.DurationText ?? "VIDEO",
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                Math.Max(10, size / 8.0),
                Brushes.White,
                1.25);

            ctx.DrawText(text, new Point((size - text.Width) / 2, (size - text.Height) / 2));
        }

        // Rendered at 96 DPI and frozen, so the bitmap can be used from other threads.
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Unlike the disk key, this one uses the item's stored size and write time and is not
    /// path-normalized. It must begin with the path and "|" for InvalidatePath to match it.
    /// </summary>
    private static string CacheKey(MediaItem item, int pixelSize)
        => $"{item.Path}|{pixelSize}|s{item.FileSize}|t{item.LastWriteUtcTicks}|v22";
}
