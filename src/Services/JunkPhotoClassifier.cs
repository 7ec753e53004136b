/*
 * Decides whether a photo counts as junk from its metadata, size and file name alone. Classify
 * tests these in order: a screenshot-like name or software means junk; camera EXIF or a RAW
 * extension means keep; a native phone screen size means junk; a phone camera size with enough
 * bytes and a common format means keep; incomplete metadata with a camera-style name means keep.
 * Anything left is junk if it has a common raster extension. ApplyHeuristics stores that result on
 * the item and stamps it with Version.
 */
using System.IO;
using System.Text.RegularExpressions;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;
using MetadataExtractor.Formats.Png;
using PhotoDriveViewer.Models;

namespace PhotoDriveViewer.Services;

/// <summary>
/// 垃圾照片判定。判定基于图片元数据与文件痕迹，与存储位置完全解耦。
/// 此处为纯元数据优先的规则判定。
/// </summary>
public static partial class JunkPhotoClassifier
{
    public const int Version = 7;

    /// <summary>
    /// Entries are (shorter edge, longer edge), so a landscape 2532×1170 image matches (1170, 2532)
    /// the same way a portrait one does.
    /// </summary>
    private static readonly HashSet<(int Min, int Max)> PhoneScreenshotSizes = new()
    {
        (640, 1136), (750, 1334), (828, 1792), (1125, 2436), (1170, 2532),
        (1242, 2208), (1242, 2688), (1284, 2778), (1290, 2796),
        (1080, 1920), (1080, 2340), (1080, 2400), (1440, 2560), (1440, 3200),
    };

    private static readonly HashSet<(int Min, int Max)> PhoneCameraCaptureSizes = new()
    {
        (2448, 3264), (3000, 4000), (3024, 4032), (3072, 4096), (3120, 4160),
        (3456, 4608), (3648, 5472), (3840, 5120), (4284, 5712), (4480, 6720),
        (2160, 3840),
    };

    /// <summary>相机真彩照片的常见落盘体积下限（过低多为缩略图/相册缓存）。</summary>
    private const long MinCameraCaptureFileBytes = 800_000;

    public static bool Classify(MediaItem item)
    {
        // Videos and Live Photos are never junk.
        if (item.Kind != MediaKind.Photo) return false;
        if (item.IsLivePhoto) return false;

        var fileName = Path.GetFileName(item.Path) ?? "";
        var nameStem = Path.GetFileNameWithoutExtension(item.Path) ?? "";
        // The extension is lower-cased without its dot, so "IMG.JPG" yields "jpg".
        var ext = Path.GetExtension(item.Path).TrimStart('.').ToLowerInvariant();
        if (LooksLikeScreenshotName(fileName) || LooksLikeScreenshotName(nameStem))
            return true;
        if (LooksLikeScreenshotSoftware(item.Software)) return true;

        // 相机/设备原图：含品牌、机型、曝光参数等 EXIF，不应被名字、分辨率或体积等模糊条件误判
        if (HasStrongCameraEvidence(item, ext)) return false;

        // If the size can't be read, because the file is unreadable or has no size tag, both size
        // rules are skipped and the photo falls through.
        if (TryGetPixelSize(item.Path, out var width, out var height))
        {
            // 手机截屏多数是屏幕原生比例，优先于「净相机原图」尺寸判定
            if (LooksLikePhoneScreenshotSize(width, height)) return true;

            // 同时满足相机尺寸 + 文件体积 + 常见格式时视为相机原图，不算垃圾
            var looksLikeCameraOriginal = LooksLikePhoneCameraCaptureSize(width, height)
                && item.FileSize >= MinCameraCaptureFileBytes
                && ext is "jpg" or "jpeg" or "heic" or "heif" or "png";
            // A camera size alone is not enough. A 3000×4000 JPEG under 800,000 bytes still falls
            // through.
            if (looksLikeCameraOriginal) return false;
        }

        // 元数据尚未扫描完成时不做「只有特征、没别的」的临时判定，避免相机原图在扫描过程中被藏起
        if (!item.MetadataComplete && LooksLikePhoneCameraFileName(nameStem))
            return false;

        // This is reached when nothing above decided. Any common raster photo without camera
        // evidence is junk: a 1920×1080 JPEG with no make, model or exposure data and complete
        // metadata returns true. Other extensions, such as heic, return false here.
        return ext switch
        {
            "png" or "jpg" or "gif" or "bmp" or "tif" or "jpeg" or "webp" or "tiff" => true,
            _ => false
        };
    }

    /// <summary>写回启发式判定字段。</summary>
    public static void ApplyHeuristics(MediaItem item)
    {
        item.IsJunk = Classify(item);
        item.JunkClassifierVersion = Version;
    }

    /// <summary>拍摄/设备链硬证据：存在即绕过一切文件名与尺寸条件。</summary>
    private static bool HasStrongCameraEvidence(MediaItem item, string ext)
    {
        // Any one of make, model, exposure parameters or a RAW extension is enough.
        if (!string.IsNullOrWhiteSpace(item.CameraMake)) return true;
        if (!string.IsNullOrWhiteSpace(item.CameraModel)) return true;
        if (item.HasExposureParams) return true;
        return ext is "dng" or "cr2" or "cr3" or "nef" or "arw" or "orf" or "rw2" or "raf" or "srw" or "pef";
    }

    private static bool LooksLikePhoneScreenshotSize(int width, int height)
    {
        if (width <= 0 || height <= 0) return false;
        var min = Math.Min(width, height);
        var max = Math.Max(width, height);
        return PhoneScreenshotSizes.Contains((min, max));
    }

    private static bool LooksLikePhoneCameraCaptureSize(int width, int height)
    {
        if (width <= 0 || height <= 0) return false;
        var min = Math.Min(width, height);
        var max = Math.Max(width, height);
        if (PhoneCameraCaptureSizes.Contains((min, max))) return true;
        // Sizes outside the table still pass if the total is 7–30 million pixels and the aspect
        // ratio is 1.25–1.55. For example, 3500×2600 is 9.1 MP at 1.346, so it counts as a camera
        // size.
        var pixels = (long)min * max;
        if (pixels is < 7_000_000 or > 30_000_000) return false;
        var aspect = (double)max / min;
        return aspect is >= 1.25 and <= 1.55;
    }

    private static bool TryGetPixelSize(string path, out int width, out int height)
    {
        width = 0;
        height = 0;
        try
        {
            // Directories are checked in the order the reader returns them, and the first with a
            // positive width and height wins. So a JPEG or PNG header size can take precedence
            // over EXIF dimensions.
            foreach (var dir in ImageMetadataReader.ReadMetadata(path))
            {
                if (dir is JpegDirectory { } jpeg &&
                    jpeg.TryGetInt32(JpegDirectory.TagImageWidth, out var w) &&
                    jpeg.TryGetInt32(JpegDirectory.TagImageHeight, out var h) &&
                    w > 0 && h > 0)
                {
                    width = w; height = h; return true;
                }
                // For PNG, only the IHDR chunk's directory is used.
                if (dir is PngDirectory { } png && png.Name.Contains("IHDR", StringComparison.OrdinalIgnoreCase) &&
                    png.TryGetInt32(PngDirectory.TagImageWidth, out var pw) &&
                    png.TryGetInt32(PngDirectory.TagImageHeight, out var ph) &&
                    pw > 0 && ph > 0)
                {
                    width = pw; height = ph; return true;
                }
                if (dir is ExifSubIfdDirectory { } exifSub &&
                    exifSub.TryGetInt32(ExifSubIfdDirectory.TagExifImageWidth, out var sw) &&
                    exifSub.TryGetInt32(ExifSubIfdDirectory.TagExifImageHeight, out var sh) &&
                    sw > 0 && sh > 0)
                {
                    width = sw; height = sh; return true;
                }
                if (dir is ExifIfd0Directory { } exifIfd &&
                    exifIfd.TryGetInt32(ExifDirectoryBase.TagImageWidth, out var ifw) &&
                    exifIfd.TryGetInt32(ExifDirectoryBase.TagImageHeight, out var ifh) &&
                    ifw > 0 && ifh > 0)
                {
                    width = ifw; height = ifh; return true;
                }
            }
        }
        catch { }
        // Any read error leaves both sizes at 0 and returns false.
        return false;
    }

    /// <summary>文件名带截图/截屏语义（中英文常见）。</summary>
    private static bool LooksLikeScreenshotName(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // The pattern matches anywhere in the text and ignores case, so "MyCapture.jpg" is caught
        // by Captur(e|a).
        return ScreenshotNameRegex().IsMatch(text);
    }

    private static bool LooksLikeScreenshotSoftware(string software)
    {
        if (string.IsNullOrWhiteSpace(software)) return false;
        return ScreenshotSoftwareRegex().IsMatch(software);
    }

    private static bool LooksLikePhoneCameraFileName(string stem)
    {
        if (string.IsNullOrWhiteSpace(stem)) return false;
        return PhoneCameraNameRegex().IsMatch(stem);
    }

    [GeneratedRegex(@"screenshot|screen[_\s-]?shot|屏幕截图|截屏|截图|CleanShot|Snipaste|Captur(e|a)|ScreenClip|录屏", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ScreenshotNameRegex();

    [GeneratedRegex(@"screenshot|屏幕截图|截屏|Snipaste|CleanShot|ShareX|Greenshot|Lightshot|PicPick|Screenshot Tool", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ScreenshotSoftwareRegex();

    /// <summary>
    /// Unlike the two screenshot patterns, this one is anchored at the start of the stem, so only a
    /// leading prefix such as IMG_ or PXL_ counts.
    /// </summary>
    [GeneratedRegex(@"^(IMG_|IMG-|DSC_|DSCN|MVIMG_|PXL_|PHOTO_|VID_|wx_camera)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PhoneCameraNameRegex();
}
