/*
 * Maps a media file and thumbnail size to a JPEG path in the thumbnail cache directory, then
 * checks, loads or writes that file. Every failure becomes false, null or a silent no-op. FilePath
 * takes the live file's size and write time when it can read them, so Exists, TryLoad and TrySave
 * agree on one name for each state of the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PhotoDriveViewer.Models;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoDriveViewer.Services;

/// <summary>
/// Disk cache for thumbnails. Key = path + file size + last write (FAT32-safe) + maxDimension + version.
/// </summary>
public static class ThumbnailDiskCache
{
    // Bump when the encoded thumbnail format changes.
    private const int Version = 10;

    /// <summary>
    /// The name is the lowercase hex of SHA-256 over the key text, so it is always 64 characters
    /// plus ".jpg", whatever the path holds.
    /// </summary>
    public static string FilePath(string mediaPath, int pixelSize, long fileSize, long lastWriteUtcTicks)
    {
        var (foundSize, foundTicks) = ResolveFingerprint(mediaPath, fileSize, lastWriteUtcTicks);
        // Slash direction and letter case are folded, so "C:/Pics/A.JPG" and "c:\pics\a.jpg" give
        // the same key.
        var normalized = mediaPath.Replace('/', '\\').ToLowerInvariant();
        var keyText = $"{normalized}|{pixelSize}|s{foundSize}|t{foundTicks}|v{Version}";

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keyText))).ToLowerInvariant();
        return Path.Combine(AppPaths.ThumbnailCacheDir, hash + ".jpg");
    }

    public static bool Exists(MediaItem item, int pixelSize)
        => Exists(item.Path, pixelSize, item.FileSize, item.LastWriteUtcTicks);

    public static bool Exists(string mediaPath, int pixelSize, long fileSize, long lastWriteUtcTicks)
    {
        try
        {
            return File.Exists(FilePath(mediaPath, pixelSize, fileSize, lastWriteUtcTicks));
        }
        catch
        {
            // Any error while building the path or probing reads as "not cached".
            return false;
        }
    }

    public static ImageSource? TryLoad(MediaItem item, int pixelSize)
        => TryLoad(item.Path, pixelSize, item.FileSize, item.LastWriteUtcTicks);

    public static ImageSource? TryLoad(string mediaPath, int pixelSize, long fileSize, long lastWriteUtcTicks)
    {
        try
        {
            var path = FilePath(mediaPath, pixelSize, fileSize, lastWriteUtcTicks);
            if (!File.Exists(path)) return null;

            using var fs = File.OpenRead(path);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = fs;
            // OnLoad decodes the whole file during EndInit, so the stream can be disposed when the
            // method returns.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bmp.EndInit();
            // Freezing makes the bitmap read-only, so it can be used from threads other than the
            // decoding one.
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    public static void TrySave(ImageSource image, MediaItem item, int pixelSize)
        => TrySave(image, item.Path, pixelSize, item.FileSize, item.LastWriteUtcTicks);

    public static void TrySave(ImageSource image, string mediaPath, int pixelSize, long fileSize, long lastWriteUtcTicks)
    {
        try
        {
            // Only BitmapSource images can be encoded; other ImageSource kinds are skipped.
            if (image is not BitmapSource source) return;

            var dest = FilePath(mediaPath, pixelSize, fileSize, lastWriteUtcTicks);
            var dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // Encoding into a side file and then moving it over the target keeps a reader from
            // opening a half-written JPEG.
            var tmp = dest + ".tmp";
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var fs = File.Create(tmp))
                encoder.Save(fs);
            File.Move(tmp, dest, true);
        }
        catch
        {
            // best-effort
        }
    }

    private static (long Size, long Ticks) ResolveFingerprint(string mediaPath, long fileSize, long lastWriteUtcTicks)
    {
        try
        {
            // When the media file exists, its current length and write time replace the caller's
            // values, so stale item metadata still maps to the thumbnail of the file as it is now.
            var fi = new FileInfo(mediaPath);
            if (fi.Exists)
                return (fi.Length, fi.LastWriteTimeUtc.Ticks);
        }
        catch
        {
            // non-fatal
        }

        // The passed values are used when the file is missing or cannot be read.
        return (fileSize, lastWriteUtcTicks);
    }
}
