using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PhotoDriveViewer.Services;

/// <summary>
/// Presence check for photos: reports whether a frame contains a visible face.
/// Uses the inbox WinRT FaceDetector; the image is decoded upright and
/// unstretched at a bounded edge. Nothing is stored.
/// </summary>
internal static class PersonPresenceDetector
{
    private static readonly SemaphoreSlim InitGate = new(1, 1);
    private static readonly SemaphoreSlim DetectGate = new(1, 1);
    private static FaceDetector? _detector;
    private static bool? _supported;

    public static bool IsAvailable
    {
        get
        {
            // The answer is cached after the first read; any exception counts as unsupported.
            try { return _supported ??= OperatingSystem.IsWindows() && FaceDetector.IsSupported; }
            catch { _supported = false; return false; }
        }
    }

    /// <summary>
    /// True when the detector finds at least one face in the frame at either
    /// working size. Detector unavailable, missing file, or any decode/detect
    /// exception yields false. Cancellation is rethrown.
    /// </summary>
    public static async Task<bool> HasPersonAsync(
        string path, CancellationToken cancellationToken = default)
    {
        if (!IsAvailable ||
            string.IsNullOrWhiteSpace(path) ||
            !System.IO.File.Exists(path))
            return false;

        // Every failure except cancellation becomes false.
        try
        {
            var detector = await GetDetectorAsync(cancellationToken).ConfigureAwait(false);
            if (detector is null)
                return false;

            // The one shared detector runs a single detection at a time across all callers.
            await DetectGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Two passes: 640 catches close faces, 1024 adds a second sweep
                // for smaller heads.
                foreach (uint edge in new uint[] { 640u, 1024u })
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var bitmap = await LoadOrientedAsync(path, edge, cancellationToken)
                        .ConfigureAwait(false);
                    // An unreadable or unconvertible decode skips only this size; the next size is
                    // still tried.
                    if (bitmap is null)
                        continue;

                    // The 1024 pass runs only when 640 found no face.
                    var faces = await detector.DetectFacesAsync(bitmap);
                    if (faces is { Count: > 0 })
                        return true;
                }

                return false;
            }
            finally
            {
                DetectGate.Release();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    private static async Task<FaceDetector?> GetDetectorAsync(CancellationToken cancellationToken)
    {
        // Fast path without the lock; the check is repeated under InitGate so only one detector is
        // ever created.
        if (_detector is not null)
            return _detector;

        await InitGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_detector is not null)
                return _detector;
            if (!FaceDetector.IsSupported)
                return null;

            _detector = await FaceDetector.CreateAsync();
            // If the minimum size is rejected, the detector keeps its own default.
            try { _detector.MinDetectableFaceSize = new BitmapSize { Width = 24, Height = 24 }; }
            catch { }

            return _detector;
        }
        finally
        {
            InitGate.Release();
        }
    }

    /// <summary>
    /// Decode WITH upright rotation at max dim <paramref name="maxEdge"/>,
    /// NOT stretched to a square. Scaling is aspect-preserving and only shrinks.
    /// </summary>
    private static async Task<SoftwareBitmap?> LoadOrientedAsync(
        string path,
        uint maxEdge,
        CancellationToken cancellationToken)
    {
        StorageFile file;
        try
        {
            file = await StorageFile.GetFileFromPathAsync(path);
        }
        catch { return null; }
        cancellationToken.ThrowIfCancellationRequested();

        using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(stream);

        // OrientedPixelWidth/Height include EXIF 90/270 upright swap.
        uint w = decoder.OrientedPixelWidth, h = decoder.OrientedPixelHeight;
        // Some decoders report zero oriented size; the stored size is used instead.
        if (w == 0 || h == 0) { w = decoder.PixelWidth; h = decoder.PixelHeight; }
        if (w == 0 || h == 0)
            return null;

        var transform = new BitmapTransform();
        uint maxDim = Math.Max(w, h);
        if (maxDim > maxEdge)
        {
            // Ratio-preserving, shrink-only. The scale acts on the stored axes, before the EXIF turn.
            double scale = (double)maxEdge / maxDim;
            // Scale comes from the oriented long edge but is applied to the stored axes, which the
            // EXIF turn only swaps, so the upright long edge still lands on maxEdge. Example:
            // stored 4000x3000 turned 90°, edge 640: scale 0.16 gives 640x480, shown upright as
            // 480x640.
            transform.ScaledWidth  = Math.Max(1u, (uint)Math.Round(decoder.PixelWidth * scale));
            transform.ScaledHeight = Math.Max(1u, (uint)Math.Round(decoder.PixelHeight * scale));
            transform.InterpolationMode = BitmapInterpolationMode.Linear;
        }

        var bmp = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.DoNotColorManage);
        if (bmp is null) return null;

        // FaceDetector takes Gray8 or Nv12, not the decoded color format.
        try
        {
            if (FaceDetector.IsBitmapPixelFormatSupported(BitmapPixelFormat.Gray8))
            {
                if (bmp.BitmapPixelFormat == BitmapPixelFormat.Gray8)
                    return bmp;

                // Convert returns a new bitmap; the decoded one is released here, and the caller
                // disposes the result.
                var gray = SoftwareBitmap.Convert(bmp, BitmapPixelFormat.Gray8);
                bmp.Dispose();
                return gray;
            }

            if (FaceDetector.IsBitmapPixelFormatSupported(BitmapPixelFormat.Nv12))
            {
                if (bmp.BitmapPixelFormat == BitmapPixelFormat.Nv12)
                    return bmp;

                var nv12 = SoftwareBitmap.Convert(bmp, BitmapPixelFormat.Nv12);
                bmp.Dispose();
                return nv12;
            }

            // Neither detector format is supported, so no frame can be checked.
            bmp.Dispose();
            return null;
        }
        catch
        {
            bmp.Dispose();
            return null;
        }
    }
}
