using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

namespace PhotoDriveViewer.Services;

/// <summary>
/// Reads Windows Shell thumbnails from the actual file path. Useful for video
/// and filters that do not expose an embedded preview consistently.
/// 依赖 STA，由 <see cref="StaWorkQueue.Shell"/> 承载。
/// </summary>
internal static class ShellThumbnailExtractor
{
    /// <summary>
    /// Creates a shell item for the path and returns the interface named by riid; a negative
    /// HRESULT means failure.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
        nint pbc,
        ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out object ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    public static BitmapSource? GetThumbnail(string path, int pixelSize)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        // For example, 2000 becomes 1024 and 10 becomes 32.
        pixelSize = Math.Clamp(pixelSize, 32, 1024);

        try
        {
            // Blocks the calling thread; a timeout or any error returns null. Called from the
            // Shell queue's own worker, it would wait on itself until the timeout.
            return StaWorkQueue.Shell.Invoke(() => GetThumbnailCore(path, pixelSize), TimeSpan.FromSeconds(20));
        }
        catch
        {
            return null;
        }
    }

    public static Task<BitmapSource?> GetThumbnailAsync(
        string path,
        int pixelSize,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return Task.FromResult<BitmapSource?>(null);
        }

        pixelSize = Math.Clamp(pixelSize, 32, 1024);

        // Exceptions inside the job become null, so the task ends either with a result or as
        // cancelled.
        return StaWorkQueue.Shell.RunAsync(() =>
        {
            try
            {
                return GetThumbnailCore(path, pixelSize);
            }
            catch
            {
                return null;
            }
        }, cancellationToken);
    }

    private static BitmapSource? GetThumbnailCore(string path, int pixelSize)
    {
        object? item = null;
        nint hBitmap = nint.Zero;
        try
        {
            var guid = typeof(IShellItemImageFactory).GUID;
            var hr = SHCreateItemFromParsingName(path, nint.Zero, ref guid, out item);
            if (hr < 0 || item is not IShellItemImageFactory factory)
            {
                return null;
            }

            var size = new SIZE { cx = pixelSize, cy = pixelSize };
            // The first request uses INCACHEONLY, so an existing cached thumbnail returns without
            // extraction, and only on failure is the Shell asked to build one. THUMBNAILONLY
            // excludes file-type icons, and BIGGERSIZEOK accepts a larger image than requested.
            hr = factory.GetImage(size, SIIGBF.BIGGERSIZEOK | SIIGBF.THUMBNAILONLY | SIIGBF.INCACHEONLY, out hBitmap);
            if (hr < 0 || hBitmap == nint.Zero)
            {
                hr = factory.GetImage(size, SIIGBF.BIGGERSIZEOK | SIIGBF.THUMBNAILONLY, out hBitmap);
            }

            if (hr < 0 || hBitmap == nint.Zero)
            {
                return null;
            }

            // The pixels are copied into a managed bitmap, so deleting the handle in finally
            // leaves the result intact. Freeze lets callers use it off this STA thread.
            var image = Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap,
                nint.Zero,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        finally
        {
            // The handle from GetImage belongs to the caller and must be freed with DeleteObject.
            if (hBitmap != nint.Zero)
            {
                DeleteObject(hBitmap);
            }

            if (item is not null)
            {
                try
                {
                    // Releases the runtime wrapper on this STA thread now rather than at
                    // finalization.
                    Marshal.FinalReleaseComObject(item);
                }
                catch
                {
                }
            }
        }
    }

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so the core checks hr &lt; 0
        /// itself.
        /// </summary>
        [PreserveSig]
        int GetImage(SIZE size, SIIGBF flags, out nint phbm);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    [Flags]
    private enum SIIGBF : uint
    {
        RESIZETOFIT = 0x00,
        BIGGERSIZEOK = 0x01,
        MEMORYONLY = 0x02,
        ICONONLY = 0x04,
        THUMBNAILONLY = 0x08,
        INCACHEONLY = 0x10
    }
}
