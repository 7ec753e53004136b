/*
 * Turns any WPF bitmap source into a frozen bitmap that other threads can use, optionally capping
 * the longest edge. Both an oversized source and a failed copy go through RenderCopy. Otherwise a
 * frozen WriteableBitmap copy is made.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoDriveViewer.Services;

/// <summary>
/// 将任意 WPF 位图源铺平成可跨线程传递的位图（先生成托管的 WriteableBitmap，
/// 失败或超出尺寸上限时按目标尺寸渲染副本）。
/// </summary>
internal static class BitmapFlatten
{
    public static BitmapSource Materialize(BitmapSource source, int? maxEdge = null)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));

        var longest = Math.Max(source.PixelWidth, source.PixelHeight);
        // Scaling happens only for a positive cap that the image exceeds. For example, 6000×4000
        // with cap 4096 gives scale 0.6827 and a 4096×2731 copy.
        if (maxEdge is > 0 and var cap && longest > cap)
        {
            var scale = cap / (double)longest;
            var width = Math.Max(1, (int)Math.Round(source.PixelWidth * scale));
            var height = Math.Max(1, (int)Math.Round(source.PixelHeight * scale));
            return RenderCopy(source, width, height);
        }

        // An already frozen WriteableBitmap is returned as it is, with no copy.
        if (source is WriteableBitmap writeable && source.IsFrozen)
            return writeable;

        try
        {
            var managed = new WriteableBitmap(source);
            if (managed.CanFreeze)
                managed.Freeze();
            return managed;
        }
        catch
        {
            // If the managed copy fails, a full-size rendered copy is used instead.
            return RenderCopy(source, source.PixelWidth, source.PixelHeight);
        }
    }

    public static ImageSource Materialize(ImageSource source, int? maxEdge = null)
        => source is BitmapSource bmp ? Materialize(bmp, maxEdge) : source;

    private static BitmapSource RenderCopy(BitmapSource source, int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            dc.DrawImage(source, new System.Windows.Rect(0, 0, width, height));
        // The copy is always 96 DPI Pbgra32, so the source's DPI and pixel format are not kept.
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }
}
