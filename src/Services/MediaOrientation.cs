/*
 * Reads photo and video orientation metadata and produces upright, downscaled WPF bitmaps. Photo
 * orientation comes from MetadataExtractor's EXIF IFD0 tag first and WIC's
 * System.Photo.Orientation second, defaulting to 1. Video rotation comes from MetadataExtractor
 * tag scans and then the Windows Shell property, read on a separate STA queue. LoadOrientedPhoto
 * checks the file, settles an orientation and hands off to TryDecodeOrientedPhoto, which decodes,
 * downscales, reconciles file and decoded orientation, applies the EXIF flip or rotation and
 * materializes the result through BitmapFlatten. If that decode throws, a BitmapImage path does
 * the same work, and most failures end in a default (1, 0, null or the unchanged source) rather
 * than an exception.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace PhotoDriveViewer.Services;

public static class MediaOrientation
{

    /// <summary>
    /// Only values 1..8 are accepted from either source; an out-of-range EXIF value such as 9 is
    /// ignored and the WIC query is tried, so the result is always within 1..8.
    /// </summary>
    public static int ReadPhotoOrientation(string path)
    {
        // 1) EXIF IFD0 orientation tag (most reliable path)
        try
        {
            var directories = ImageMetadataReader.ReadMetadata(path);
            var exif0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
            if (exif0 != null &&
                exif0.TryGetInt32(ExifDirectoryBase.TagOrientation, out var orientation) &&
                orientation is >= 1 and <= 8)
                return orientation;
        }
        catch
        {
            // ignore and fall back to WIC query
        }

        // 2) WIC metadata fallback
        try
        {
            using var stream = File.OpenRead(path);
            var frame = BitmapFrame.Create(
                stream,
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None);

            if (frame.Metadata is BitmapMetadata metadata &&
                metadata.ContainsQuery("System.Photo.Orientation"))
            {
                var orientation = Convert.ToInt32(metadata.GetQuery("System.Photo.Orientation"));
                if (orientation is >= 1 and <= 8)
                    return orientation;
            }
        }
        catch
        {
            // keep processing
        }

        // Orientation 1 means no transform, so passing this default to ApplyExifOrientation
        // returns the bitmap unchanged.
        return 1;
    }

    /// <summary>
    /// Gives the orientation that shows the image a further 90° clockwise. Four turns come back to
    /// the start: 1→6→3→8→1 for unmirrored images and 2→7→4→5→2 for mirrored ones. Unknown values
    /// are treated as 1 and give 6.
    /// </summary>
    public static int RotateOrientationClockwise90(int orientation)
    {
        return orientation switch
        {
            1 => 6,
            2 => 7,
            3 => 8,
            4 => 5,
            5 => 2,
            6 => 3,
            7 => 4,
            8 => 1,
            _ => 6
        };
    }

    /// <summary>Maps rotation degrees to display degrees (90 and 270 swapped).</summary>
    public static int ToVideoDisplayDegrees(int degrees)
    {
        // The remainder keeps the sign of a negative input, so -90 becomes -90 and then 270, which
        // maps to 90. Angles that are not right angles, such as 45, give 0.
        var d = degrees % 360;
        if (d < 0)
            d += 360;
        return d switch
        {
            90 => 270,
            270 => 90,
            180 => 180,
            _ => 0
        };
    }

    /// <summary>Video display degrees from EXIF orientation.</summary>
    public static int VideoDegreesFromPhotoOrientation(int orientation) =>
        ToVideoDisplayDegrees(orientation switch
        {
            3 => 180,
            6 => 90,
            8 => 270,
            _ => 0
        });

    /// <summary>
    /// A zero from the fast path can mean either no rotation or no tag, so a real 0 still goes on
    /// to the Shell query, which can block for up to 3 seconds. Because of that query, the
    /// threading limit of TryReadShellVideoOrientation applies here too.
    /// </summary>
    public static int ReadVideoRotationDegrees(string path)
    {
        var fast = ReadVideoRotationDegreesFast(path);
        if (fast != 0)
            return fast;

        var shell = TryReadShellVideoOrientation(path);
        if (shell != null)
            return NormalizeDegrees(shell.Value);

        return 0;
    }

    /// <summary>MetadataExtractor only — safe on the UI/Main thread.</summary>
    public static int ReadVideoRotationDegreesFast(string path)
    {
        try
        {
            // The first directory with a usable rotation tag wins. Within a directory, a parsed
            // text description is preferred over the tag's raw integer. A parsed value ends the
            // search even if it normalizes to 0; for example, "45 degrees" returns 0 at once.
            foreach (var dir in ImageMetadataReader.ReadMetadata(path))
            {
                foreach (var tag in dir.Tags)
                {
                    if (!tag.Name.Contains("Rotation", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (TryParseDegrees(tag.Description, out var degrees))
                        return NormalizeDegrees(degrees);
                }

                foreach (var tag in dir.Tags)
                {
                    if (!tag.Name.Contains("Rotation", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (dir.TryGetInt32(tag.Type, out var degrees))
                        return NormalizeDegrees(degrees);
                }
            }
        }
        catch
        {
            // ignore
        }

        return 0;
    }

    /// <summary>Photo decode with orientation.</summary>
    public static ImageSource? LoadOrientedPhoto(string path, int pixelSize, int orientation = 0)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            // Files shorter than 32 bytes are rejected before decoding. Access errors while
            // reading the file info also give null instead of an exception.
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < 32)
                return null;
        }
        catch
        {
            return null;
        }

        if (orientation is < 1 or > 8)
            orientation = ReadPhotoOrientation(path);
        else
        {
            var fromFile = ReadPhotoOrientation(path);
            if (fromFile is >= 1 and <= 8)
                orientation = fromFile;
        }
        // Limits the thumbnail edge to 32..640, so a request for 1000 decodes at 640. The later
        // clamp to 32..8192 leaves any value in this range unchanged.
        pixelSize = Math.Clamp(pixelSize, 32, 640);
        return TryDecodeOrientedPhoto(path, pixelSize, orientation);
    }

    /// <summary>
    /// Decodes full pixels then downscales (DecodePixelWidth can ignore EXIF).
    /// </summary>
    public static ImageSource? TryDecodeOrientedPhoto(string path, int decodeEdge, int orientation)
    {
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 128 * 1024,
                FileOptions.SequentialScan);

            // OnLoad reads every pixel before the using block disposes the stream, so the returned
            // bitmap doesn't depend on the open file.
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache,
                BitmapCacheOption.OnLoad);

            if (decoder.Frames.Count == 0)
                return null;

            BitmapSource frame = decoder.Frames[0];
            // Orientation is resolved while frame is still the decoder's BitmapFrame, whose
            // Metadata is checked first by TryReadDecodedWicOrientation. The frame is then frozen
            // so the TransformedBitmap wrappers below can use it.
            var effective = ResolveEffectiveOrientation(frame, orientation);
            if (!frame.IsFrozen && frame.CanFreeze)
                frame.Freeze();

            decodeEdge = Math.Clamp(decodeEdge, 32, 8192);
            var maxDim = Math.Max(frame.PixelWidth, frame.PixelHeight);
            if (maxDim <= 0)
                return null;

            if (maxDim > decodeEdge)
            {
                // Only the longest side is constrained, and the aspect ratio is kept. For example,
                // 4000x3000 with an edge of 640 gives a scale of 0.16 and 640x480; orientation 6
                // then turns it into 480x640.
                var scale = (double)decodeEdge / maxDim;
                var scaled = new TransformedBitmap(
                    frame,
                    new ScaleTransform(scale, scale));
                scaled.Freeze();
                frame = scaled;
            }

            ImageSource oriented = ApplyExifOrientation(frame, effective);
            return oriented is BitmapSource bitmap
                ? BitmapFlatten.Materialize(bitmap, decodeEdge)
                : oriented;
        }
        catch
        {
            // The fallback receives the caller's orientation and clamps decodeEdge itself, because
            // the exception may occur before the clamp above.
            return TryDecodeOrientedPhotoBitmapImageFallback(path, decodeEdge, orientation);
        }
    }

    /// <summary>
    /// WIC decoded metadata and file EXIF can disagree — prefer decoded metadata.
    /// </summary>
    public static int ResolveEffectiveOrientation(BitmapSource decoded, int fileOrientation)
    {
        // Examples: a WIC value of 1 with a file value of 6 gives 1; a WIC value of 6 gives 6.
        // With no WIC value, a file value of 6 on 3000x4000 pixels gives 1 because the pixels are
        // already portrait, while 4000x3000 pixels keep 6.
        fileOrientation = fileOrientation is >= 1 and <= 8 ? fileOrientation : 1;

        if (TryReadDecodedWicOrientation(decoded, out var wic))
        {
            if (wic == 1 && fileOrientation != 1)
                return 1;
            if (wic is >= 2 and <= 8)
                return wic;
        }

        if (LooksAlreadyOriented(decoded, fileOrientation))
            return 1;

        return fileOrientation;
    }

    private static bool TryReadDecodedWicOrientation(BitmapSource source, out int orientation)
    {
        orientation = 1;
        try
        {
            BitmapMetadata? metadata = null;

            // A BitmapFrame's own Metadata is tried first. Other sources, such as the fallback's
            // BitmapImage, go through the base Metadata property.
            if (source is BitmapFrame frame && frame.Metadata is BitmapMetadata fm)
                metadata = fm;
            else if (source.Metadata is BitmapMetadata sm)
                metadata = sm;

            if (metadata == null || !metadata.ContainsQuery("System.Photo.Orientation"))
                return false;

            var value = Convert.ToInt32(metadata.GetQuery("System.Photo.Orientation"));
            if (value is < 1 or > 8)
                return false;

            orientation = value;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// For 5 and 7, square images count as already oriented because of the &gt;= test. For 6 and 8,
    /// the test is strict, so square images are still rotated.
    /// </summary>
    private static bool LooksAlreadyOriented(BitmapSource decoded, int fileOrientation)
    {
        // EXIF 6/8 = portrait (height > width). If pixels are already portrait, skip extra rotate.
        return fileOrientation switch
        {
            6 or 8 => decoded.PixelHeight > decoded.PixelWidth,
            5 or 7 => decoded.PixelHeight >= decoded.PixelWidth,
            _ => false,
        };
    }

    private static ImageSource? TryDecodeOrientedPhotoBitmapImageFallback(
        string path,
        int decodeEdge,
        int orientation)
    {
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 128 * 1024,
                FileOptions.SequentialScan);

            // DecodePixelWidth fixes only the width, and the height follows the aspect ratio. For
            // example, a 3000x4000 portrait photo at an edge of 640 decodes to 640x853, unlike the
            // longest-side scaling of the main path.
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = stream;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions =
                BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
            decodeEdge = Math.Clamp(decodeEdge, 32, 8192);
            bmp.DecodePixelWidth = decodeEdge;
            bmp.EndInit();
            bmp.Freeze();

            var effective = ResolveEffectiveOrientation(bmp, orientation);
            var oriented = ApplyExifOrientation(bmp, effective);
            return oriented is BitmapSource bitmap
                ? BitmapFlatten.Materialize(bitmap, decodeEdge)
                : oriented;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>WPF image on UI thread: degrees (0, 90, 180, 270) → new ImageSource.</summary>
    public static ImageSource? ApplyRotationDegrees(ImageSource source, int degrees)
    {
        // Any angle that is not a right angle, such as 45, normalizes to 0, and the source is
        // returned unchanged.
        degrees = NormalizeDegrees(degrees);
        if (degrees == 0 || source is not BitmapSource bitmap)
            return source;

        try
        {
            var transformed = new TransformedBitmap(bitmap, new RotateTransform(degrees));
            transformed.Freeze();
            return transformed;
        }
        catch
        {
            return source;
        }
    }

    public static ImageSource? ApplyExifOrientation(BitmapSource? source, int orientation)
    {
        if (source == null)
            return null;

        try
        {
            // Orientations 5 and 7 rotate first and then mirror horizontally. The flip therefore
            // acts on the rotated image's horizontal axis, and swapping the order would give a
            // different result.
            return orientation switch
            {
                2 => Flip(source, flipX: true, flipY: false),
                3 => ApplyRotate(source, 180),
                4 => Flip(source, flipX: false, flipY: true),
                5 => Flip(ApplyRotate(source, 90), flipX: true, flipY: false),
                6 => ApplyRotate(source, 90),
                7 => Flip(ApplyRotate(source, 270), flipX: true, flipY: false),
                8 => ApplyRotate(source, 270),
                _ => source
            };
        }
        catch
        {
            return source;
        }
    }

    private static ImageSource? ApplyRotate(BitmapSource source, double angle)
    {
        var transformed = new TransformedBitmap(source, new RotateTransform(angle));
        transformed.Freeze();
        return transformed;
    }

    private static ImageSource? Flip(ImageSource? source, bool flipX, bool flipY)
    {
        if (source is not BitmapSource bitmap)
            return source;

        // A negative scale factor mirrors the image along that axis. TransformedBitmap accepts
        // this kind of scale as well as right-angle rotations.
        var transform = new ScaleTransform(
            flipX ? -1 : 1,
            flipY ? -1 : 1,
            0.5,
            0.5);
        var transformed = new TransformedBitmap(bitmap, transform);
        transformed.Freeze();
        return transformed;
    }

    /// <summary>
    /// Examples: -90 gives 270, 360 gives 0 and 45 gives 0, so callers only ever see 0, 90, 180 or
    /// 270.
    /// </summary>
    private static int NormalizeDegrees(int degrees)
    {
        var d = degrees % 360;
        if (d < 0)
            d += 360;
        return d switch
        {
            90 or 180 or 270 => d,
            _ => 0
        };
    }

    private static bool TryParseDegrees(string? text, out int degrees)
    {
        degrees = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // "degrees" is removed before "degree"; otherwise "90 degrees" would leave a stray "s".
        // For example, "90°" and "90 degrees" both parse to 90.
        var cleaned = text
            .Replace("degrees", "", StringComparison.OrdinalIgnoreCase)
            .Replace("degree", "", StringComparison.OrdinalIgnoreCase)
            .Replace("°", "")
            .Trim();

        return int.TryParse(cleaned, out degrees);
    }

    /// <summary>
    /// Windows Shell "Rotation" extended property (Shell.Application thread).
    /// Never call on the WPF UI thread.
    /// </summary>
    private static int? TryReadShellVideoOrientation(string path)
    {
        try
        {
            // Runs the COM work on the Shell STA queue with a 3-second limit. Any exception from
            // this call, including one from ReadShellVideoOrientationCore, yields null.
            return StaWorkQueue.Shell.Invoke(
                () => ReadShellVideoOrientationCore(path),
                TimeSpan.FromSeconds(3));
        }
        catch
        {
            return null;
        }
    }

    private static int? ReadShellVideoOrientationCore(string path)
    {
        var dir = Path.GetDirectoryName(path);
        var file = Path.GetFileName(path);
        if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(file))
            return null;

        // Shell.Application is created late-bound through its ProgID, and the following calls use
        // dynamic dispatch. A missing ProgID, folder or item gives null.
        var shellType = Type.GetTypeFromProgID("Shell.Application");
        if (shellType == null)
            return null;

        dynamic? shell = Activator.CreateInstance(shellType);
        dynamic? folder = shell.NameSpace(dir);
        if (folder == null)
            return null;

        dynamic? item = folder.ParseName(file);
        if (item == null)
            return null;

        // The video property is tried before the photo property. A value that is not an int is
        // parsed from its string form, and null is returned if that parse fails.
        object? value = item.ExtendedProperty("System.Video.Orientation");
        if (value == null)
            value = item.ExtendedProperty("System.Photo.Orientation");
        if (value == null)
            return null;

        if (value is int i)
            return i;

        if (int.TryParse(value.ToString(), out var parsed))
            return parsed;

        return null;
    }
}
