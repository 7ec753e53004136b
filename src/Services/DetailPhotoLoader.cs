/*
 * Decodes a photo for the detail view with its longest edge held to 4096 pixels and its EXIF
 * orientation applied. The work runs on the Detail STA queue. LoadCore first tries a direct WIC
 * decode. If that result is missing or its longest edge is under 800 pixels, it retries through
 * MediaOrientation with caps of 4096, 2560, 2048 and then 1600.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoDriveViewer.Models;

namespace PhotoDriveViewer.Services;

/// <summary>详情大图解码（受控尺寸 + EXIF 方向），供详情页与预加载共用。</summary>
public static class DetailPhotoLoader
{
    public const int MaxEdge = 4096;
    public const int MinAcceptableEdge = 800;

    public static Task<ImageSource?> LoadAsync(MediaItem item, CancellationToken cancellationToken = default)
    {
        // Path and orientation are copied out before queueing so the queued delegate does not read
        // item.
        var path = item.Path;
        var orientation = item.Orientation;
        return StaWorkQueue.Detail.RunAsync(() =>
        {
            // Cancellation is checked only here, before decoding starts.
            cancellationToken.ThrowIfCancellationRequested();
            return LoadCore(path, orientation);
        }, cancellationToken);
    }

    private static ImageSource? LoadCore(string path, int orientation)
    {
        if (!File.Exists(path)) return null;

        // An orientation read from the file replaces the stored one whenever it is in 1–8. The
        // stored value is kept only when it is valid and the file gives none.
        if (orientation < 1 || orientation > 8)
            orientation = MediaOrientation.ReadPhotoOrientation(path);
        else
        {
            var fromFile = MediaOrientation.ReadPhotoOrientation(path);
            if (fromFile is >= 1 and <= 8) orientation = fromFile;
        }

        var decoded = TryDecodeWithDecoder(path, orientation);
        if (IsAcceptable(decoded))
            return decoded;

        foreach (var cap in new[] { MaxEdge, 2560, 2048, 1600 })
        {
            var fallback = MediaOrientation.TryDecodeOrientedPhoto(path, cap, orientation);
            if (IsAcceptable(fallback))
                return fallback;
        }

        // If no attempt reaches 800 pixels, the first decode is returned even if it is small or
        // null.
        return decoded;
    }

    private static ImageSource? TryDecodeWithDecoder(string path, int orientation)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 256 * 1024, FileOptions.SequentialScan);
            // OnLoad reads all pixels before the using block disposes the stream.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return null;

            BitmapSource frame = decoder.Frames[0];
            var effective = MediaOrientation.ResolveEffectiveOrientation(frame, orientation);
            var longest = Math.Max(frame.PixelWidth, frame.PixelHeight);
            if (longest <= 0) return null;

            // For example, 8000×6000 gives scale 0.512 and a 4096×3072 bitmap. The effective
            // orientation was already taken from the unscaled frame.
            if (longest > MaxEdge)
            {
                var scale = MaxEdge / (double)longest;
                var scaled = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
                scaled.Freeze();
                frame = BitmapFlatten.Materialize(scaled, MaxEdge);
            }
            else if (!frame.IsFrozen)
                frame.Freeze();

            var oriented = MediaOrientation.ApplyExifOrientation(frame, effective);
            return oriented is BitmapSource os ? BitmapFlatten.Materialize(os, MaxEdge) : oriented;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsAcceptable(ImageSource? image)
        => image is BitmapSource { PixelWidth: var w, PixelHeight: var h } && Math.Max(w, h) >= MinAcceptableEdge;
}
