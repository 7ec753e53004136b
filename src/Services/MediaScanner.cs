/*
 * Builds the app's list of MediaItem records from a drive folder. CollectEntries walks the folders
 * with an explicit stack and folds each photo's same-named .mov into one Live Photo entry. Each
 * entry then becomes either a quick item, built from the file name and write time only, or a full
 * item read from EXIF or TagLib metadata, with four files read at a time. SyncAsync reuses cached
 * items whose size, write time and pairing are unchanged. EnrichIncompleteAsync and
 * ClassifyJunkAsync clone items already indexed, then fill in missing metadata or junk flags.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using PhotoDriveViewer.Models;

namespace PhotoDriveViewer.Services;

/// <summary>Recursively indexes the media drive.</summary>
public static partial class MediaScanner
{
    private static readonly HashSet<string> IgnoredDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "__MACOSX", "#recycle", "$RECYCLE.BIN", "System Volume Information", ".Trashes", ".Spotlight-V100",
        ".fseventsd"
    };

    /// <summary>
    /// Finds an eight-digit group, an optional '_' or '-', then a six-digit group anywhere in a
    /// file name; FallbackDate parses the two groups as one timestamp.
    /// </summary>
    private static readonly Regex FileNameDateRegex = FilenameDatePattern();

    /// <summary>Enumerate files + pair Live Photos only — no per-file metadata reads.</summary>
    public static Task<IReadOnlyList<MediaItem>> ScanQuickAsync(
        string root,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The whole index is built on the thread pool. The token passed to Task.Run only stops a
        // task that has not started, so the loop below also checks it for every file.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entries = CollectEntries(root);
            // The first report carries the total with zero done, so a progress bar can be sized
            // before any item is built.
            progress?.Report((0, entries.Count));
            var items = new List<MediaItem>(entries.Count);
            for (var i = 0; i < entries.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                items.Add(MakeQuickItem(entries[i]));
                // Reports every 500 items and once at the end; for 1,234 entries that is 500, 1000
                // and 1234.
                if ((i + 1) % 500 == 0 || i + 1 == entries.Count)
                    progress?.Report((i + 1, entries.Count));
            }

            // Quick items have no EXIF date, so this orders them by the file-name date or the
            // file's last write time.
            return (IReadOnlyList<MediaItem>)items.OrderByDescending(x => x.CaptureDate).ToList();
        }, cancellationToken);
    }

    /// <summary>Full scan reusing cached items when path + size + mtime unchanged.</summary>
    public static async Task<IReadOnlyList<MediaItem>> SyncAsync(
        string root,
        IReadOnlyDictionary<string, MediaItem> existing,
        IProgress<(int Done, int Total, string Phase)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Only the folder walk runs on the thread pool; comparing against the cache is plain
        // in-memory work after the await.
        var entries = await Task.Run(() => CollectEntries(root), cancellationToken).ConfigureAwait(false);
        progress?.Report((0, entries.Count, "compare"));

        // A missing or empty root returns here, after a single (0, 0, "compare") report.
        if (entries.Count == 0)
            return Array.Empty<MediaItem>();

        // One slot per entry, kept in entry order; slots left null here are the ones listed in
        // needRead.
        var result = new MediaItem?[entries.Count];
        var needRead = new List<int>();

        for (var i = 0; i < entries.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = entries[i];

            // A cache hit needs complete metadata and the same size, write time, Live Photo flag
            // and paired video path. Adding or removing a photo's .mov therefore forces a reread
            // even when the photo itself is unchanged. How keys match depends on the comparer the
            // caller gave the dictionary.
            if (existing.TryGetValue(entry.Path, out var cached) &&
                cached.MetadataComplete &&
                cached.FileSize == entry.FileSize &&
                cached.LastWriteUtcTicks == entry.LastWriteUtcTicks &&
                cached.IsLivePhoto == entry.IsLivePhoto &&
                string.Equals(cached.LiveVideoPath, entry.LiveVideoPath, StringComparison.OrdinalIgnoreCase))
            {
                // Cloning keeps the returned list from sharing objects with the caller's cache.
                result[i] = cached.Clone();
                result[i]!.FileSize = entry.FileSize;
                result[i]!.LastWriteUtcTicks = entry.LastWriteUtcTicks;
            }
            else
            {
                needRead.Add(i);
            }
        }

        // Progress for the metadata phase starts at the number of cache hits, not at zero.
        var completed = entries.Count - needRead.Count;
        progress?.Report((completed, entries.Count, "metadata"));

        // Each round starts four reads and waits for all of them, so one slow file holds up its
        // round.
        const int MetaChunk = 4;
        for (var c = 0; c < needRead.Count; c += MetaChunk)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chunk = needRead.Skip(c).Take(MetaChunk).ToList();
            var tasks = chunk.Select(index => Task.Run(() =>
            {
                var item = MakeItem(entries[index]);
                return (index, item);
            }, cancellationToken));

            // Results are placed by their stored index, so the order in which tasks finish does
            // not matter.
            foreach (var (index, item) in await Task.WhenAll(tasks).ConfigureAwait(false))
                result[index] = item;

            completed += chunk.Count;
            progress?.Report((Math.Min(completed, entries.Count), entries.Count, "metadata"));
            // Yields only when the running count is an exact multiple of 512. With no cache hits,
            // that first happens after 128 full rounds.
            if (completed % 512 == 0)
                await Task.Yield();
        }

        // Any slot still empty falls back to a quick item, so the list always has one item per
        // entry.
        var list = result.Select((item, index) => item ?? MakeQuickItem(entries[index])).ToList();
        return list.OrderByDescending(x => x.CaptureDate).ToList();
    }

    /// <summary>Legacy full drive scan (always reads metadata).</summary>
    public static async Task<IReadOnlyList<MediaItem>> ScanAsync(
        string root,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Converts three-part progress into the caller's two-part form and drops the phase.
        // Progress<T> posts each report to the context that was current when it was constructed.
        IProgress<(int Done, int Total, string Phase)> inner = new Progress<(int Done, int Total, string Phase)>(p =>
            progress?.Report((p.Done, p.Total)));
        // An empty cache means no entry can be a hit, so every file has its metadata read.
        return await SyncAsync(root, new Dictionary<string, MediaItem>(StringComparer.OrdinalIgnoreCase), inner,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Full metadata pass on items that only have quick index data.
    /// Runs in parallel chunks; complete items are cloned without disk I/O.
    /// </summary>
    public static async Task<IReadOnlyList<MediaItem>> EnrichIncompleteAsync(
        IReadOnlyList<MediaItem> items,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Clones every item so the caller's list is left unchanged; pending keeps each incomplete
        // item's position in that list.
        var list = items.Select(e => e.Clone()).ToList();
        var pending = list.Select((item, index) => (item, index))
            .Where(x => !x.item.MetadataComplete)
            .ToList();

        progress?.Report((0, pending.Count));
        // With nothing to enrich, the clones come back sorted after one (0, 0) report.
        if (pending.Count == 0)
            return list.OrderByDescending(x => x.CaptureDate).ToList();

        var done = 0;
        const int chunkSize = 4;
        for (var i = 0; i < pending.Count; i += chunkSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chunk = pending.Skip(i).Take(chunkSize).ToList();
            var tasks = chunk.Select(p => Task.Run(() =>
            {
                // Rebuilds the entry from the stored item without probing the disk, so size and
                // write time are the stored values. MakeItem returns a new item, so IsJunk and
                // JunkClassifierVersion go back to false and 0.
                var full = MakeItem(EntryFromItem(p.item));
                return (p.index, full);
            }, cancellationToken));

            foreach (var (index, full) in await Task.WhenAll(tasks).ConfigureAwait(false))
                list[index] = full;

            done += chunk.Count;
            progress?.Report((done, pending.Count));
            // Same yield rule as SyncAsync: only at exact multiples of 512.
            if (done % 512 == 0)
                await Task.Yield();
        }

        return list.OrderByDescending(x => x.CaptureDate).ToList();
    }

    /// <summary>
    /// Marks junk in two steps. ApplyHeuristics runs on each photo, then person detection runs on
    /// the photos left flagged as junk and clears the flag where a person is found. Each item
    /// returned carries the current classifier version.
    /// </summary>
    public static async Task<IReadOnlyList<MediaItem>> ClassifyJunkAsync(
        IReadOnlyList<MediaItem> items,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var list = items.Select(item => item.Clone()).ToList();
        var pending = list.Select((item, index) => (item, index))
            .Where(x => x.item.Kind == MediaKind.Photo)
            .ToList();

        var photoCount = pending.Count;
        var totalSteps = photoCount + photoCount; // heuristic per photo + vision on junk
        var doneSteps = 0;
        // Math.Max keeps the reported total at least 1 when there are no photos.
        progress?.Report((0, Math.Max(1, totalSteps)));

        // With no photos, every item is marked not junk and stamped, and the list comes back in
        // input order, unsorted.
        if (pending.Count == 0)
        {
            foreach (var item in list)
            {
                item.IsJunk = false;
                item.JunkClassifierVersion = JunkPhotoClassifier.Version;
            }

            return list;
        }

        const int chunkSize = 4;
        for (var i = 0; i < pending.Count; i += chunkSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chunk = pending.Skip(i).Take(chunkSize).ToList();
            var tasks = chunk.Select(p => Task.Run(() =>
            {
                // An incomplete photo gets a full metadata read first, so the heuristics see make,
                // model, software and exposure data. A complete photo is cloned as it stands.
                var meta = p.item.MetadataComplete
                    ? p.item.Clone()
                    : MakeItem(EntryFromItem(p.item));
                JunkPhotoClassifier.ApplyHeuristics(meta);
                return (index: p.index, item: meta);
            }, cancellationToken));

            foreach (var (index, item) in await Task.WhenAll(tasks).ConfigureAwait(false))
                list[index] = item;

            doneSteps += chunk.Count;
            progress?.Report((doneSteps, totalSteps));
            // Yields when the photo count done is an exact multiple of 256.
            if (doneSteps % 256 == 0)
                await Task.Yield();
        }

        // Videos are never junk, but they still get the current version stamp.
        foreach (var item in list.Where(x => x.Kind != MediaKind.Photo))
        {
            item.IsJunk = false;
            item.JunkClassifierVersion = JunkPhotoClassifier.Version;
        }

        var junkIndices = list
            .Select((item, index) => (item, index))
            .Where(x => x.item.IsJunk)
            .Select(x => x.index)
            .ToList();

        totalSteps = photoCount + Math.Max(junkIndices.Count, 1);
        progress?.Report((doneSteps, totalSteps));

        // Person checks run only when the detector is available; otherwise the heuristic flags
        // stand as final.
        if (junkIndices.Count > 0 && PersonPresenceDetector.IsAvailable)
        {
            var scanned = 0;
            foreach (var index in junkIndices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var item = list[index];
                try
                {
                    // Finding a person clears the junk flag. Cancellation is rethrown, and any
                    // other failure leaves the flag as set by the heuristics.
                    if (await PersonPresenceDetector.HasPersonAsync(item.Path, cancellationToken)
                            .ConfigureAwait(false))
                        item.IsJunk = false;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Keep heuristic junk on vision failure.
                }

                // The version is stamped whether or not detection succeeded, so failed checks
                // count as classified.
                item.JunkClassifierVersion = JunkPhotoClassifier.Version;
                scanned++;
                // Reports after every 8th check and after the last one.
                if (scanned % 8 == 0 || scanned == junkIndices.Count)
                    progress?.Report((photoCount + scanned, totalSteps));
                if (scanned % 64 == 0)
                    await Task.Yield();
            }
        }
        else
        {
            foreach (var index in junkIndices)
                list[index].JunkClassifierVersion = JunkPhotoClassifier.Version;
            // Without person checks, the progress bar is forced to full.
            progress?.Report((totalSteps, totalSteps));
        }

        return list.OrderByDescending(x => x.CaptureDate).ToList();
    }

    /// <summary>
    /// Walks the folders first, then pairs the files, so the pairing sees every file under the
    /// root.
    /// </summary>
    private static List<Entry> CollectEntries(string root)
    {
        var files = EnumerateMediaFiles(root);
        return PairLivePhotos(files);
    }

    /// <summary>
    /// Depth-first walk using an explicit stack, so deep folder trees do not deepen the call stack.
    /// A missing root gives an empty list.
    /// </summary>
    private static List<FileProbe> EnumerateMediaFiles(string root)
    {
        var list = new List<FileProbe>();
        if (!System.IO.Directory.Exists(root))
            return list;

        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            IEnumerable<string> subDirs;
            // A folder whose subfolders cannot be listed is skipped entirely, including its own
            // files.
            try
            {
                subDirs = System.IO.Directory.EnumerateDirectories(dir);
            }
            catch
            {
                continue;
            }

            foreach (var subDir in subDirs)
            {
                var name = Path.GetFileName(subDir);
                // Also skips any folder whose name starts with '.'.
                if (IgnoredDirectoryNames.Contains(name) || name.StartsWith('.'))
                    continue;
                stack.Push(subDir);
            }

            IEnumerable<string> files;
            try
            {
                files = System.IO.Directory.EnumerateFiles(dir);
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
            {
                // Keeps only files whose extension MediaFormat.KindFor maps to a media kind.
                if (!MediaFormat.KindFor(file).HasValue) continue;
                try
                {
                    var info = new FileInfo(file);
                    list.Add(new FileProbe(
                        info.FullName,
                        info.Length,
                        info.LastWriteTimeUtc.Ticks));
                }
                catch
                {
                    // The file is still listed when FileInfo fails, with size and ticks both 0. A
                    // cached item then matches it only if it also stored 0 and 0.
                    list.Add(new FileProbe(file, 0, 0));
                }
            }
        }

        return list;
    }

    /// <summary>
    /// One media file after pairing. For a Live Photo, LiveVideoPath holds the matched .mov, and
    /// that .mov gets no entry of its own.
    /// </summary>
    private readonly record struct Entry(
        string Path,
        MediaKind Kind,
        bool IsLivePhoto,
        string? LiveVideoPath,
        long FileSize,
        long LastWriteUtcTicks);

    private readonly record struct FileProbe(string Path, long FileSize, long LastWriteUtcTicks);

    /// <summary>
    /// Works in three passes. The first collects a key for each photo, and the second keeps each
    /// .mov whose key matches a photo. The third emits one entry per photo with its paired .mov,
    /// drops the paired .mov files, and keeps every other video. For example, dir/IMG_1.HEIC and
    /// dir/IMG_1.MOV share the key dir/img_1, giving one Live Photo entry. Two photos with the same
    /// key, such as a .jpg and a .heic, both get the same .mov.
    /// </summary>
    private static List<Entry> PairLivePhotos(IReadOnlyList<FileProbe> probes)
    {
        var photoKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var filesByPath = new Dictionary<string, FileProbe>(StringComparer.OrdinalIgnoreCase);

        foreach (var probe in probes)
        {
            filesByPath[probe.Path] = probe;
            if (MediaFormat.KindFor(probe.Path) == MediaKind.Photo)
                photoKeys.Add(PairKey(probe.Path));
        }

        var movByBase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var probe in probes)
        {
            var path = probe.Path;
            if (!path.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)) continue;
            var key = PairKey(path);
            if (!photoKeys.Contains(key)) continue;
            // When several .mov files share one key, the last one seen wins.
            movByBase[key] = path;
        }

        var entries = new List<Entry>(probes.Count);
        foreach (var probe in probes)
        {
            var path = probe.Path;
            var kind = MediaFormat.KindFor(path);
            // Files with no media kind are skipped here as well as in the folder walk.
            if (kind is null) continue;
            var key = PairKey(path);

            if (kind == MediaKind.Photo)
            {
                movByBase.TryGetValue(key, out var live);
                entries.Add(new Entry(
                    path,
                    MediaKind.Photo,
                    live != null,
                    live,
                    probe.FileSize,
                    probe.LastWriteUtcTicks));
            }
            else if (!(path.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) &&
                       movByBase.ContainsKey(key)))
            {
                entries.Add(new Entry(path, MediaKind.Video, false, null, probe.FileSize, probe.LastWriteUtcTicks));
            }
        }

        return entries;
    }

    /// <summary>
    /// The key is the folder plus the name without its extension, lower-cased invariantly;
    /// "/a/IMG_1.JPG" gives "/a/img_1".
    /// </summary>
    private static string PairKey(string path) =>
        Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path))
            .ToLowerInvariant();

    private static Entry EntryFromItem(MediaItem item) =>
        new(item.Path, item.Kind, item.IsLivePhoto, item.LiveVideoPath, item.FileSize, item.LastWriteUtcTicks);

    /// <summary>
    /// Touches the disk only when FallbackDate has to read the file's write time. Orientation 1 and
    /// rotation 0 mean no turn. MetadataComplete false lets SyncAsync and EnrichIncompleteAsync
    /// pick the item up later.
    /// </summary>
    private static MediaItem MakeQuickItem(Entry entry) => new()
    {
        Path = entry.Path,
        Kind = entry.Kind,
        IsLivePhoto = entry.IsLivePhoto,
        LiveVideoPath = entry.LiveVideoPath,
        CaptureDate = FallbackDate(entry.Path),
        DurationSeconds = null,
        Latitude = null,
        Longitude = null,
        Orientation = 1,
        RotationDegrees = 0,
        FileSize = entry.FileSize,
        LastWriteUtcTicks = entry.LastWriteUtcTicks,
        MetadataComplete = false
    };

    /// <summary>
    /// Photos take their rotation from the paired video when that video reports a non-zero angle,
    /// and otherwise derive it from the EXIF orientation. Videos are always marked complete,
    /// because ReadVideoMetadata absorbs every read failure itself.
    /// </summary>
    private static MediaItem MakeItem(Entry entry)
    {
        if (entry.Kind == MediaKind.Photo)
        {
            var meta = ReadPhotoMetadata(entry.Path);
            int videoRotation = 0;
            if (entry.IsLivePhoto && entry.LiveVideoPath != null)
                videoRotation = MediaOrientation.ReadVideoRotationDegreesFast(entry.LiveVideoPath);

            return new MediaItem
            {
                Path = entry.Path,
                Kind = MediaKind.Photo,
                IsLivePhoto = entry.IsLivePhoto,
                LiveVideoPath = entry.LiveVideoPath,
                CaptureDate = meta.Date ?? FallbackDate(entry.Path),
                DurationSeconds = null,
                Latitude = meta.Latitude,
                Longitude = meta.Longitude,
                Orientation = meta.Orientation,
                RotationDegrees = videoRotation != 0
                    ? MediaOrientation.ToVideoDisplayDegrees(videoRotation)
                    : MediaOrientation.VideoDegreesFromPhotoOrientation(meta.Orientation),
                FileSize = entry.FileSize,
                LastWriteUtcTicks = entry.LastWriteUtcTicks,
                MetadataComplete = meta.Complete,
                CameraMake = meta.Make,
                CameraModel = meta.Model,
                Software = meta.Software,
                HasExposureParams = meta.HasExposureParams,
                IsJunk = false,
                JunkClassifierVersion = 0
            };
        }

        // Video branch: the date, duration and GPS come from ReadVideoMetadata, and the rotation
        // is read separately from the same file.
        var video = ReadVideoMetadata(entry.Path);
        var rotation = MediaOrientation.ReadVideoRotationDegreesFast(entry.Path);

        return new MediaItem
        {
            Path = entry.Path,
            Kind = MediaKind.Video,
            IsLivePhoto = false,
            LiveVideoPath = null,
            CaptureDate = video.Date ?? FallbackDate(entry.Path),
            DurationSeconds = video.DurationSeconds,
            Latitude = video.Latitude,
            Longitude = video.Longitude,
            Orientation = 1,
            RotationDegrees = MediaOrientation.ToVideoDisplayDegrees(rotation),
            FileSize = entry.FileSize,
            LastWriteUtcTicks = entry.LastWriteUtcTicks,
            MetadataComplete = true,
            IsJunk = false,
            JunkClassifierVersion = 0
        };
    }

    /// <summary>
    /// Complete defaults to true; only the IOException path in ReadPhotoMetadata sets it false.
    /// </summary>
    private readonly record struct PhotoMeta(
        DateTime? Date,
        double? Latitude,
        double? Longitude,
        int Orientation,
        string? Make,
        string? Model,
        string? Software,
        bool HasExposureParams,
        bool Complete = true);

    /// <summary>
    /// Reads every metadata directory once, then takes fields from IFD0, the Sub-IFD and the GPS
    /// directory. Date priority is DateTimeOriginal, then IFD0 DateTime, then DateTimeDigitized.
    /// </summary>
    private static PhotoMeta ReadPhotoMetadata(string path)
    {
        try
        {
            var directories = ImageMetadataReader.ReadMetadata(path);
            DateTime? date = null;
            double? lat = null;
            double? lon = null;
            var orientation = 1;
            string? make = null;
            string? model = null;
            string? software = null;
            var hasExposure = false;
            var hasExifOrientation = false;

            var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
            if (ifd0 is not null)
            {
                // TIFF/EXIF orientation (1–8); photo "?" badge should reflect this, not Live Photo video.
                if (ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out var exifOrientation) &&
                    exifOrientation is >= 1 and <= 8)
                {
                    orientation = exifOrientation;
                    hasExifOrientation = true;
                }

                // The IFD0 DateTime is a placeholder; DateTimeOriginal in the Sub-IFD replaces it
                // below.
                if (date is null && ifd0.TryGetDateTime(ExifDirectoryBase.TagDateTime, out var dt))
                    date = dt;

                // Prefers the tag's description, then its raw string. Both are trimmed, and blank
                // values become null.
                make = NullIfEmpty(ifd0.GetDescription(ExifDirectoryBase.TagMake)) ??
                       NullIfEmpty(ifd0.GetString(ExifDirectoryBase.TagMake));
                model = NullIfEmpty(ifd0.GetDescription(ExifDirectoryBase.TagModel)) ??
                        NullIfEmpty(ifd0.GetString(ExifDirectoryBase.TagModel));
                software = NullIfEmpty(ifd0.GetDescription(ExifDirectoryBase.TagSoftware)) ??
                           NullIfEmpty(ifd0.GetString(ExifDirectoryBase.TagSoftware));
            }

            var sub = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (sub is not null)
            {
                // DateTimeOriginal always overrides; DateTimeDigitized is used only when no date
                // was found yet.
                if (sub.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var original))
                    date = original;
                else if (date is null && sub.TryGetDateTime(ExifDirectoryBase.TagDateTimeDigitized, out var digitized))
                    date = digitized;

                // Any one positive f-number, exposure time, focal length or ISO value is enough to
                // set the flag.
                if (sub.TryGetDouble(ExifDirectoryBase.TagFNumber, out var fn) && fn > 0 ||
                    sub.TryGetDouble(ExifDirectoryBase.TagExposureTime, out var et) && et > 0 ||
                    sub.TryGetDouble(ExifDirectoryBase.TagFocalLength, out var fl) && fl > 0 ||
                    sub.TryGetInt32(ExifDirectoryBase.TagIsoEquivalent, out var iso) && iso > 0)
                {
                    hasExposure = true;
                }
            }

            var geo = directories.OfType<GpsDirectory>().FirstOrDefault()?.GetGeoLocation();
            // A location at exactly 0,0 counts as no location.
            if (geo is { IsZero: false })
            {
                lat = geo.Latitude;
                lon = geo.Longitude;
            }

            // Used only when IFD0 gave no valid orientation.
            if (!hasExifOrientation)
                orientation = MediaOrientation.ReadPhotoOrientation(path);

            // Complete takes its default of true here.
            return new PhotoMeta(date, lat, lon, orientation, make, model, software, hasExposure);
        }
        catch (Exception ex)
        {
            // A read error (a drive unplugged, a file in use) leaves the item to be read again.
            return new PhotoMeta(null, null, null, 1, null, null, null, false, Complete: ex is not IOException);
        }
    }

    /// <summary>
    /// GPS values stay null when neither reader finds a usable location.
    /// </summary>
    private readonly record struct VideoMeta(
        DateTime? Date,
        double? DurationSeconds,
        double? Latitude,
        double? Longitude);

    /// <summary>
    /// Tries TagLib first for the date, duration and Apple QuickTime location, checking three key
    /// spellings. If either coordinate is still missing, it falls back to the GPS directory from
    /// ImageMetadataReader. Every failure is absorbed, and nulls are left where no value was found.
    /// </summary>
    private static VideoMeta ReadVideoMetadata(string path)
    {
        DateTime? date = null;
        double? duration = null;
        double? lat = null;
        double? lon = null;

        try
        {
            using var file = TagLib.File.Create(path);
            date = file.Tag.DateTagged;
            duration = file.Properties?.Duration.TotalSeconds;
            // A zero or negative duration becomes null; a null duration does not match the pattern
            // and stays null.
            if (duration is <= 0)
                duration = null;

            if (file.GetTag(TagLib.TagTypes.Apple) is TagLib.Mpeg4.AppleTag apple)
            {
                var loc = NullIfEmpty(apple.GetDashBox("com.apple.quicktime.location", "ISO6709")) ??
                          NullIfEmpty(apple.GetDashBox("com.apple.quicktime", "location.ISO6709")) ??
                          NullIfEmpty(apple.GetDashBox("com.apple.quicktime", "location"));
                // loc may be null when none of the three keys holds a value.
                if (MediaGps.TryParseIso6709(loc, out var qLat, out var qLon))
                {
                    lat = qLat;
                    lon = qLon;
                }
            }
        }
        catch
        {
            // Keep date/duration when present; GPS may still come from the metadata reader below.
        }

        // Runs even when TagLib threw, so GPS can still come from the second reader.
        if (lat is null || lon is null)
        {
            try
            {
                var geo = ImageMetadataReader.ReadMetadata(path)
                    .OfType<GpsDirectory>()
                    .FirstOrDefault()
                    ?.GetGeoLocation();
                if (geo is { IsZero: false })
                {
                    lat = geo.Latitude;
                    lon = geo.Longitude;
                }
            }
            catch
            {
            }
        }

        return new VideoMeta(date, duration, lat, lon);
    }

    /// <summary>
    /// Whitespace-only text becomes null; anything else is returned trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Joins the two regex groups into fourteen digits and parses them as a local time. If the name
    /// has no match, or the digits do not form a real time, it uses the file's last write time, and
    /// if reading that throws, the current time.
    /// </summary>
    private static DateTime FallbackDate(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var match = FileNameDateRegex.Match(name);
        if (match.Success &&
            DateTime.TryParseExact(
                match.Groups[1].Value + match.Groups[2].Value,
                "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var parsed))
            return parsed;

        try
        {
            return System.IO.File.GetLastWriteTime(path);
        }
        catch
        {
            return DateTime.Now;
        }
    }

    /// <summary>
    /// The match is unanchored, so the first qualifying digit run anywhere in the name is used.
    /// </summary>
    [GeneratedRegex(@"(\d{8})[_-]?(\d{6})")]
    private static partial Regex FilenameDatePattern();
}
