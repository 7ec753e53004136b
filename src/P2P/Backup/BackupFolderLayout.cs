using System.IO;
using System.Text.Json;
using PhotoDriveViewer.P2P.Protocol;

namespace PhotoDriveViewer.P2P.Backup;

/// <summary>
/// Decides where an import session's files actually land relative to the folder the user
/// picked. Each device gets its own <c>PhotoToDrive_</c> folder carrying a device marker,
/// with Photos/Videos/.backupdb subfolders inside it.
/// </summary>
public static class BackupFolderLayout
{
    public const string FolderPrefix = "PhotoToDrive_";
    public const string DeviceMarkerFilename = ".iPhotosync_device";
    public const string PartialSuffix = "part";

    private static readonly JsonSerializerOptions MarkerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public sealed class DeviceMarker
    {
        public string DeviceId { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public double CreatedAt { get; set; }
    }

    /// <summary>Replaces punctuation that is invalid in file and folder names.</summary>
    public static string Sanitize(string name)
    {
        char[] invalid = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];
        return new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }

    /// <summary>
    /// Where this session's Photos/Videos/.backupdb should live given the folder the user picked,
    /// and creates those subdirectories.
    ///
    /// Decision order:
    /// <list type="number">
    ///   <item>The picked folder's name starts with <see cref="FolderPrefix"/>, or it holds a
    ///         <see cref="DeviceMarkerFilename"/> - use it as-is.</item>
    ///   <item>A child folder starting with <see cref="FolderPrefix"/> whose marker names this
    ///         device's id, or failing that, one named exactly for this device.</item>
    ///   <item>Otherwise a new child folder named for this device (with a numeric suffix if
    ///         the name is taken), carrying this device's marker.</item>
    /// </list>
    /// </summary>
    public static string ResolveBackupRoot(string libraryRoot, DeviceInfoDto peer)
    {
        string expectedName = FolderPrefix + Sanitize(peer.Name);
        string libraryLast = Path.GetFileName(libraryRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        string pickedMarker = Path.Combine(libraryRoot, DeviceMarkerFilename);
        if (libraryLast.StartsWith(FolderPrefix, StringComparison.Ordinal) || File.Exists(pickedMarker))
        {
            PrepareSubdirectories(libraryRoot);
            return libraryRoot;
        }

        IEnumerable<string> candidates;
        try
        {
            candidates = Directory.GetDirectories(libraryRoot)
                .Where(p => Path.GetFileName(p).StartsWith(FolderPrefix, StringComparison.Ordinal));
        }
        catch (Exception)
        {
            // Unreadable library folder - fall through to creating one under it below.
            candidates = [];
        }

        string? existing = candidates.FirstOrDefault(p => ReadMarker(p)?.DeviceId == peer.Identifier)
            ?? candidates.FirstOrDefault(p => Path.GetFileName(p) == expectedName);
        if (existing is not null)
        {
            PrepareSubdirectories(existing);
            return existing;
        }

        string candidateName = expectedName;
        string candidatePath = Path.Combine(libraryRoot, candidateName);
        int disambiguator = 2;
        while (Directory.Exists(candidatePath) || File.Exists(candidatePath))
        {
            candidateName = $"{expectedName}_{disambiguator}";
            candidatePath = Path.Combine(libraryRoot, candidateName);
            disambiguator++;
        }
        Directory.CreateDirectory(candidatePath);
        WriteMarker(candidatePath, peer);
        PrepareSubdirectories(candidatePath);
        return candidatePath;
    }

    public static string SubdirectoryName(AssetKind kind)
        => kind switch
        {
            AssetKind.Video => VideosDirectoryName,
            _ => PhotosDirectoryName,
        };

    public static string DatabasePath(string backupRoot)
        => Path.Combine(backupRoot, DatabaseDirectoryName, DatabaseFilename);

    public const string PhotosDirectoryName = "Photos";
    public const string VideosDirectoryName = "Videos";
    public const string DatabaseDirectoryName = ".backupdb";
    public const string DatabaseFilename = "backup_records.sqlite";

    private static void PrepareSubdirectories(string backupRoot)
    {
        foreach (var name in (string[])[PhotosDirectoryName, VideosDirectoryName, DatabaseDirectoryName])
            Directory.CreateDirectory(Path.Combine(backupRoot, name));
    }

    private static DeviceMarker? ReadMarker(string folder)
    {
        try
        {
            string path = Path.Combine(folder, DeviceMarkerFilename);
            return File.Exists(path) ? JsonSerializer.Deserialize<DeviceMarker>(File.ReadAllText(path), MarkerOptions) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void WriteMarker(string folder, DeviceInfoDto peer)
    {
        try
        {
            var marker = new DeviceMarker
            {
                DeviceId = peer.Identifier,
                DeviceName = peer.Name,
                CreatedAt = (DateTime.UtcNow - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds,
            };
            string json = JsonSerializer.Serialize(marker, MarkerOptions);
            File.WriteAllText(Path.Combine(folder, DeviceMarkerFilename), json);
        }
        catch (Exception)
        {
            // Best-effort - a session that can't write a marker is still
            // importable, just not recognized as this same device's own later on.
        }
    }
}
