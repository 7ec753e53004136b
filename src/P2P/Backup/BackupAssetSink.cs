/*
 * Stores files arriving from a phone backup on disk and records finished assets in the backup
 * index. PrepareSessionAsync must run first, because it fixes the device folder and opens the
 * index that ExistingAssetIDsAsync and FolderFor depend on. Each file then passes through
 * BeginFileAsync and AppendChunkAsync, then FinishFileAsync or AbortFileAsync, keyed by asset id
 * and file index. FinishSessionAsync closes whatever is still open, sweeps leftover partial files
 * and releases the index.
 */
using System.IO;
using PhotoDriveViewer.P2P.Protocol;
using PhotoDriveViewer.P2P.Receive;

namespace PhotoDriveViewer.P2P.Backup;

/// <summary>
/// Keeps received files in the device's backup folder under the chosen destination: each file is
/// written beside its final name as a partial file, renamed once checked, and an asset is recorded
/// in the backup index once all its files are stored.
/// </summary>
public sealed class BackupAssetSink : IAssetSink
{
    private readonly string _destinationFolder;
    /// <summary>
    /// Open partial files, keyed by asset and file index so the files of one asset stay apart; an
    /// entry lives from BeginFileAsync until the file is finished or aborted.
    /// </summary>
    private readonly Dictionary<(string AssetID, int FileIndex), (string PartialPath, FileStream Stream)> _openFiles = new();
    /// <summary>
    /// Final paths of stored files per asset id, by file index; once an asset's count reaches its
    /// file count, the asset is written to the index.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, string>> _storedFiles = new(StringComparer.Ordinal);
    private BackupIndex? _index;

    public BackupAssetSink(string destinationFolder)
    {
        _destinationFolder = destinationFolder;
    }

    /// <summary>The device's folder, once the session has begun.</summary>
    public string? BackupRoot { get; private set; }

    public Task PrepareSessionAsync(Guid sessionID, DeviceInfoDto peer)
    {
        BackupRoot = BackupFolderLayout.ResolveBackupRoot(_destinationFolder, peer);
        _index = new BackupIndex(BackupFolderLayout.DatabasePath(BackupRoot));
        return Task.CompletedTask;
    }

    public Task<HashSet<string>> ExistingAssetIDsAsync(IReadOnlyList<AssetDescriptor> descriptors)
    {
        // Throws when PrepareSessionAsync has not run, since the index is only opened there.
        var index = _index ?? throw new InvalidOperationException();
        return Task.FromResult(descriptors
            .Where(d => index.IsBackedUp(d.AssetID, d.PrimaryFile?.Filename ?? ""))
            .Select(d => d.AssetID)
            .ToHashSet(StringComparer.Ordinal));
    }

    public Task BeginFileAsync(IncomingFile file)
    {
        var partial = Path.Combine(FolderFor(file), BackupFolderLayout.Sanitize(file.Filename) + "." + BackupFolderLayout.PartialSuffix);
        // FileMode.Create overwrites a partial with the same name left by an earlier run, and
        // FileShare.None keeps other writers out while it is open.
        var stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, useAsync: true);
        _openFiles[(file.AssetID, file.FileIndex)] = (partial, stream);
        return Task.CompletedTask;
    }

    public async Task AppendChunkAsync(ReadOnlyMemory<byte> data, IncomingFile file)
    {
        var (_, stream) = _openFiles[(file.AssetID, file.FileIndex)];
        await stream.WriteAsync(data).ConfigureAwait(false);
    }

    public async Task FinishFileAsync(IncomingFile file)
    {
        var key = (file.AssetID, file.FileIndex);
        var (partial, stream) = _openFiles[key];
        // The stream is closed before the move, because the file must be released before it can be
        // renamed.
        await stream.DisposeAsync().ConfigureAwait(false);
        _openFiles.Remove(key);

        // When the final name is taken, FreePath picks name_2, name_3 and so on, so an earlier
        // file with the same name is kept.
        var finalPath = FreePath(Path.Combine(FolderFor(file), BackupFolderLayout.Sanitize(file.Filename)));
        File.Move(partial, finalPath);
        SetFileTimes(finalPath, file.Asset);

        if (!_storedFiles.TryGetValue(file.AssetID, out var stored))
            _storedFiles[file.AssetID] = stored = new Dictionary<int, string>();
        stored[file.FileIndex] = finalPath;
        // An asset is recorded only once all its files are stored: with two files, the first call
        // returns here and the second writes the index entry.
        if (stored.Count < file.Asset.Files.Count) return;

        var asset = file.Asset;
        // IndexOf gives -1 when the primary descriptor is not in the list, and Math.Max turns that
        // into 0; if nothing is stored under that index, the path just written is used.
        var primaryIndex = Math.Max(0, asset.PrimaryFile is { } primary ? asset.Files.IndexOf(primary) : 0);
        // The recorded size is the sum of the stored files' lengths on disk, not the sizes the
        // phone declared.
        _index?.Record(
            asset.AssetID,
            asset.PrimaryFile?.Filename ?? file.Filename,
            stored.Values.Sum(path => new FileInfo(path).Length),
            asset.CreationDate,
            stored.GetValueOrDefault(primaryIndex, finalPath),
            asset.Kind == AssetKind.Video);
    }

    public async Task AbortFileAsync(IncomingFile file, string reason)
    {
        var key = (file.AssetID, file.FileIndex);
        // Does nothing when the file was never opened or was already finished; otherwise the
        // partial is closed and then deleted.
        if (!_openFiles.Remove(key, out var open)) return;
        await open.Stream.DisposeAsync().ConfigureAwait(false);
        File.Delete(open.PartialPath);
    }

    public async Task FinishSessionAsync(Guid sessionID, SessionEndReason reason)
    {
        // Streams still open here belong to files the session ended in the middle of; they are
        // closed first so the sweep below can delete their partials.
        foreach (var (_, stream) in _openFiles.Values)
            await stream.DisposeAsync().ConfigureAwait(false);
        _openFiles.Clear();

        if (BackupRoot is not null)
        {
            foreach (var folder in new[] { BackupFolderLayout.PhotosDirectoryName, BackupFolderLayout.VideosDirectoryName })
            {
                try
                {
                    // Every partial file in the photos and videos folders is deleted, including
                    // any left by earlier sessions; a missing folder throws and is skipped.
                    foreach (var partial in Directory.EnumerateFiles(Path.Combine(BackupRoot, folder), "*." + BackupFolderLayout.PartialSuffix))
                        File.Delete(partial);
                }
                catch
                {
                    // best-effort
                }
            }
        }

        _index?.Dispose();
        _index = null;
    }

    private string FolderFor(IncomingFile file) => Path.Combine(
        BackupRoot ?? throw new InvalidOperationException(),
        BackupFolderLayout.SubdirectoryName(file.Asset.Kind));

    /// <summary>The path itself when free, else name_2.ext, name_3.ext, ….</summary>
    private static string FreePath(string path)
    {
        var folder = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var candidate = path;
        // Counting starts at 2, so photo.jpg becomes photo_2.jpg, then photo_3.jpg; a directory
        // with the same name also counts as taken.
        for (var n = 2; File.Exists(candidate) || Directory.Exists(candidate); n++)
            candidate = Path.Combine(folder, $"{stem}_{n}{extension}");
        return candidate;
    }

    private static void SetFileTimes(string path, AssetDescriptor asset)
    {
        try
        {
            if (asset.CreationDate is { } created)
                File.SetCreationTimeUtc(path, created.ToUniversalTime());
            // The modification time falls back to the creation date; if setting either time fails,
            // the file keeps the times it already has.
            if ((asset.ModificationDate ?? asset.CreationDate) is { } modified)
                File.SetLastWriteTimeUtc(path, modified.ToUniversalTime());
        }
        catch
        {
            // best-effort
        }
    }
}
