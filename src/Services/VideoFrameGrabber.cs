using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Media.Editing;
using Windows.Storage;

namespace PhotoDriveViewer.Services;

/// <summary>
/// One frame from early in a video through Windows' own media API (WinRT MediaComposition),
/// as a frozen WPF bitmap. Null on any failure, so callers fall back to the shell thumbnail.
/// </summary>
public static class VideoFrameGrabber
{
    private static readonly TimeSpan PreferredFrameTime = TimeSpan.FromSeconds(1);

    public static async Task<ImageSource?> TryGrabAsync(string path, int pixelSize)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            var clip = await MediaClip.CreateFromFileAsync(file);
            var composition = new MediaComposition();
            composition.Clips.Add(clip);

            var duration = clip.OriginalDuration;
            var at = duration > TimeSpan.Zero && duration < PreferredFrameTime * 2
                ? TimeSpan.FromTicks(duration.Ticks / 2)
                : PreferredFrameTime;
            var width = Math.Max(1, pixelSize);
            using var frame = await composition.GetThumbnailAsync(at, width, 0, VideoFramePrecision.NearestFrame);
            using var stream = frame.AsStreamForRead();

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = stream;
            bitmap.DecodePixelWidth = width;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }
}
