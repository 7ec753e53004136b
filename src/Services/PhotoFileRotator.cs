/*
 * Rotates a single still photo 90 degrees clockwise on disk, either by rewriting only its EXIF
 * orientation value or by decoding, rotating and re-encoding its pixels. The format checks gate
 * the public entry, which hands the work to the Detail STA queue. The core reads the current
 * orientation and computes the next one. It then tries the WIC in-place writer, then TagLib#, and
 * falls back to a pixel rewrite only for formats that allow one. After a successful write the
 * MediaItem's orientation, size and write time are refreshed to match the file, and pixel rewrites
 * go through a hidden temporary file beside the original.
 */
using System.IO;
using System.Windows.Media.Imaging;
using PhotoDriveViewer.Localization;
using PhotoDriveViewer.Models;

namespace PhotoDriveViewer.Services;

/// <summary>就地顺时针旋转单张静态照片（修改原文件）。</summary>
public static class PhotoFileRotator
{
    /// <summary>
    /// True only for a non-live photo whose extension is not blocked and is either
    /// metadata-writable or pixel-rewritable; a null item or a blank path yields false. WebP
    /// qualifies through metadata support alone, so it has no pixel fallback.
    /// </summary>
    public static bool CanRotate(MediaItem? item) =>
        item is { Kind: MediaKind.Photo } && !item.IsLivePhoto && !IsUnsupportedRotateFormat(item.Path) &&
        (SupportsMetadata(item.Path) || SupportsPixelRewrite(item.Path));

    /// <summary>
    /// 明确不支持写入 EXIF 方向、只能靠像素旋转覆盖的格式。用于 UI 隐藏旋转按钮。
    /// 注意：BMP 可通过像素旋转覆盖，因此不在此列。
    /// </summary>
    public static bool IsUnsupportedRotateFormat(MediaItem? item) =>
        item is { Kind: MediaKind.Photo } && !item.IsLivePhoto && IsUnsupportedRotateFormat(item.Path);

    public static bool IsUnsupportedRotateFormat(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        // Matching uses the lower-cased extension without its dot, so "IMG.HEIC" matches "heic".
        return Ext(path) switch
        {
            // HEIC/HEIF 在 Windows 端没有捆绑安全的编码/EXIF 改写器；DNG/RAW 属于厂商元数据格式。
            "heic" or "heif" or "dng" or "cr2" or "cr3" or "nef" or "arw" or "orf" or "rw2" or "raf" or "srw" or "pef" => true,
            _ => false,
        };
    }

    /// <summary>
    /// 顺时针旋转 90°。JPEG/TIFF/WebP 只改 EXIF 方向；其它可覆盖格式才重编码像素。
    /// HEIC/RAW/DNG 等明确不支持的格式被阻止，避免假成功或重编码损坏。
    /// </summary>
    public static Task RotateClockwise90Async(MediaItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Checked on the caller's thread, so an unsupported item fails with a localized message
        // before anything is queued.
        if (!CanRotate(item))
        {
            throw new InvalidOperationException(Loc.Text("rotate.unsupported"));
        }

        // WIC decoders and encoders are used, so the work runs on the Detail STA queue. The bool
        // result exists only because RunAsync needs a return value, and cancellation is seen only
        // before the rotation begins.
        return StaWorkQueue.Detail.RunAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            RotateClockwise90Core(item);
            return true;
        }, cancellationToken);
    }

    private static void RotateClockwise90Core(MediaItem item)
    {
        var path = item.Path;
        // Existence and format are checked again here because the job runs later on a worker
        // thread.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(Loc.Text("rotate.unreadable"), path);
        }

        if (IsUnsupportedRotateFormat(path))
        {
            throw new InvalidOperationException(Loc.Text("detail.rotate.unsupported"));
        }

        var baseOrientation = MediaOrientation.ReadPhotoOrientation(path);
        // Any value outside the EXIF range 1 to 8 falls back to the item's stored orientation, and
        // to 1 (upright) if that is invalid too.
        if (baseOrientation is < 1 or > 8)
        {
            // 文件中的 EXIF 方向无效时，退回条目快照中的方向。
            baseOrientation = item.Orientation is >= 1 and <= 8 ? item.Orientation : 1;
        }

        // The new value is derived from the current one, so repeated calls keep stepping the same
        // image clockwise.
        var rotated = MediaOrientation.RotateOrientationClockwise90(baseOrientation);

        if (SupportsMetadata(path))
        {
            // After a successful write the orientation is read back from the file. The computed
            // value is used only if the file now reports something outside 1 to 8.
            if (TryWriteOrientationMetadata(path, rotated))
            {
                var final = MediaOrientation.ReadPhotoOrientation(path);
                RefreshItemFingerprint(item, final is >= 1 and <= 8 ? final : rotated);
                return;
            }

            // EXIF 写入失败时退化为有损像素重写（仅支持像素重写的格式）。
            if (!SupportsPixelRewrite(path))
            {
                // Metadata-only formats such as WebP have no pixel path, so a failed write ends
                // here.
                throw new InvalidOperationException(Loc.Text("rotate.metadata_failed"));
            }
        }

        if (SupportsPixelRewrite(path))
        {
            RotatePixelsClockwise90AndSave(path);
            // The pixels are now physically rotated, so the item's orientation is reset to 1 to
            // match the written file.
            RefreshItemFingerprint(item, 1);
            return;
        }

        throw new InvalidOperationException(Loc.Text("rotate.unsupported"));
    }

    /// <summary>无损仅改 EXIF 方向、不重编码像素的格式。</summary>
    private static bool SupportsMetadata(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var ext = Ext(path);
        // These containers carry an orientation value, so the rotation leaves the pixel data
        // untouched.
        return ext is "jpg" or "jpeg" or "tif" or "tiff" or "webp";
    }

    /// <summary>可安全重编码像素的格式；HEIC/RAW/DNG 刻意排除。</summary>
    private static bool SupportsPixelRewrite(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        return Ext(path) switch
        {
            "jpg" or "png" or "bmp" or "tif" or "gif" or "jpeg" or "tiff" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Returns the extension lower-cased without its leading dot, or an empty string when the path
    /// has none.
    /// </summary>
    private static string Ext(string path) => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

    /// <summary>
    /// Keeps the in-memory item's orientation, size and last-write ticks equal to the file on disk
    /// after a write.
    /// </summary>
    private static void RefreshItemFingerprint(MediaItem item, int orientation)
    {
        var info = new FileInfo(item.Path);
        item.Orientation = orientation;
        item.FileSize = info.Length;
        item.LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks;
        // SHA256 与 Width/Height 不变（Width/Height 是像素坐标系尺寸，方向不改宽高语义）。
    }

    /// <summary>
    /// TagLib# is tried only when the WIC writer returns false, which includes any exception it
    /// swallowed.
    /// </summary>
    private static bool TryWriteOrientationMetadata(string path, int orientation)
        => TryWriteOrientationInPlace(path, orientation)
           || TryWriteOrientationTagLib(path, orientation);

    /// <summary>
    /// WIC 就地改写 EXIF 方向，不经 WriteableBitmap / RenderTargetBitmap 重绘像素。
    /// </summary>
    private static bool TryWriteOrientationInPlace(string path, int orientation)
    {
        try
        {
            // The file is opened read-write with no sharing, so no other handle can open it while
            // the metadata is patched.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            // Delayed creation and no caching avoid decoding pixels, since only the first frame's
            // metadata is needed.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.None);
            if (decoder.Frames.Count == 0) return false;
            // The in-place writer can only overwrite space already reserved in the file. A null
            // writer here, or a false result from TrySave, sends control to the TagLib# fallback.
            var metadata = decoder.Frames[0].CreateInPlaceBitmapMetadataWriter();
            if (metadata is null) return false;

            // This query is set without a guard, so if it throws the whole write counts as failed.
            // The raw EXIF tag 274 locations (JPEG APP1 IFD, TIFF root IFD) and the XMP copy are
            // best-effort, so they stay in step wherever the container has them.
            metadata.SetQuery("System.Photo.Orientation", (ushort)orientation);
            TrySetQuery(metadata, "/app1/ifd/{ushort=274}", (ushort)orientation);
            TrySetQuery(metadata, "/ifd/{ushort=274}", (ushort)orientation);
            TrySetQuery(metadata, "/xmp/tiff:Orientation", orientation.ToString());
            return metadata.TrySave();
        }
        catch
        {
            return false;
        }
    }

    private static void TrySetQuery(BitmapMetadata metadata, string query, object value)
    {
        try
        {
            metadata.SetQuery(query, value);
        }
        catch
        {
            // 容器可能不支持该 query；以 System.Photo.Orientation 为主即可。
        }
    }

    /// <summary>通过 TagLib# 写入 EXIF 方向（WIC 就地写入失败时的后备）。</summary>
    private static bool TryWriteOrientationTagLib(string path, int orientation)
    {
        try
        {
            // Only files that TagLib# opens as images are changed. The 1 to 8 value is cast
            // straight to TagLib's orientation enum, which uses the same EXIF numbering.
            using var taglibFile = TagLib.File.Create(path);
            if (taglibFile is TagLib.Image.File imageFile)
            {
                imageFile.ImageTag.Orientation = (TagLib.Image.ImageOrientation)orientation;
                imageFile.Save();
                return true;
            }
        }
        catch
        {
            // 交给像素重写兜底。
        }

        // Non-image files and any exception both return false.
        return false;
    }

    /// <summary>
    /// 顺时针旋转像素并覆写原文件（仅 JPEG/PNG/BMP/TIFF/GIF）。
    /// 解码 → <see cref="MediaOrientation.ApplyRotationDegrees"/>(90) → <see cref="BitmapFlatten.Materialize"/> →
    /// 原子替换（先写同目录临时文件，再 <see cref="File.Replace(string, string, string?)"/>）。
    /// </summary>
    private static void RotatePixelsClockwise90AndSave(string path)
    {
        // 只重编码第一帧：动图 GIF 或多页 TIFF 覆写后会丢掉其余帧，因此不旋转。
        if (FrameCount(path) > 1)
        {
            throw new InvalidOperationException(Loc.Text("rotate.unsupported"));
        }

        // Decoding applies the current EXIF orientation first, so the rotation starts from what
        // the viewer shows. For example, an image tagged as turned 90 degrees is first brought to
        // its displayed form, then rotated, and then saved with orientation 1.
        var decoded = DecodeFullOriented(path) ?? throw new InvalidOperationException(Loc.Text("rotate.unreadable"));
        var rotatedTransform = MediaOrientation.ApplyRotationDegrees(decoded, 90);
        if (rotatedTransform is not BitmapSource bitmapSource)
        {
            throw new InvalidOperationException(Loc.Text("detail.rotate.failed"));
        }

        // Materialize turns the transformed source into a plain bitmap, so the encoder receives
        // concrete pixels.
        var normalized = BitmapFlatten.Materialize(bitmapSource);
        var encoder = CreateEncoder(path) ?? throw new InvalidOperationException(Loc.Text("rotate.unsupported"));
        encoder.Frames.Add(BitmapFrame.Create(normalized));
        try
        {
            // Only JPEG and TIFF get a fresh orientation of 1, so viewers do not apply the old tag
            // again on top of the rotated pixels. Other formats are written without it.
            var metadata = CreateOrientationMetadata(path, 1);
            if (metadata is not null)
            {
                encoder.Frames[0] = BitmapFrame.Create(normalized, null, metadata, null);
            }
        }
        catch
        {
            // 元数据创建失败：不带新 EXIF 仍可输出正确像素（已物理旋转）。
        }

        var dir = Path.GetDirectoryName(path) ?? "";
        // The temporary file is dot-prefixed and in the same directory, so File.Replace stays
        // within one volume.
        var temp = Path.Combine(dir, "." + Path.GetFileName(path) + ".rotating~");
        try
        {
            // A leftover temporary file from an earlier attempt is removed before writing.
            if (File.Exists(temp)) File.Delete(temp);
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                encoder.Save(output);
            }

            try
            {
                // With a null backup path, no copy of the original is kept.
                File.Replace(temp, path, null);
            }
            catch (PlatformNotSupportedException)
            {
                // When Replace is unavailable or fails with an I/O error, the temporary file is
                // copied over the original instead, in two separate steps.
                File.Copy(temp, path, overwrite: true);
                File.Delete(temp);
            }
            catch (IOException)
            {
                File.Copy(temp, path, overwrite: true);
                File.Delete(temp);
            }
        }
        finally
        {
            try
            {
                // A temporary file still present after success or failure is deleted, and cleanup
                // errors are ignored so they never mask the original exception.
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Builds an empty JPEG or TIFF metadata block holding only the orientation; other formats and
    /// any error return null.
    /// </summary>
    private static BitmapMetadata? CreateOrientationMetadata(string path, int orientation)
    {
        try
        {
            BitmapMetadata? metadata = Ext(path) switch
            {
                "jpg" or "jpeg" => new BitmapMetadata("jpg"),
                "tif" or "tiff" => new BitmapMetadata("tiff"),
                _ => null,
            };
            if (metadata is null) return null;
            metadata.SetQuery("System.Photo.Orientation", (ushort)orientation);
            return metadata;
        }
        catch
        {
            return null;
        }
    }

    private static BitmapSource? DecodeFullOriented(string path)
    {
        try
        {
            // Shared read and delete access lets other readers proceed, and the large buffer with
            // the sequential hint suits one full pass.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 256 * 1024, FileOptions.SequentialScan);
            // OnLoad decodes the whole frame before the stream is disposed at the end of this
            // scope; the embedded colour profile is ignored.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return null;
            BitmapSource frame = decoder.Frames[0];
            var exif = MediaOrientation.ReadPhotoOrientation(path);
            var effective = MediaOrientation.ResolveEffectiveOrientation(frame, exif);

            // Freezing makes the frame immutable and usable across threads before the orientation
            // transform is applied.
            if (!frame.IsFrozen) frame.Freeze();
            if (MediaOrientation.ApplyExifOrientation(frame, effective) is not BitmapSource oriented) return null;
            // 先物化入克隆切断 WIC 源链，再由调用方旋转 → 编码。
            return BitmapFlatten.Materialize(oriented);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads only the frame count without decoding pixels, so multi-frame GIF or TIFF files are
    /// refused before anything is written.
    /// </summary>
    private static int FrameCount(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames.Count;
        }
        catch
        {
            return 1; // 读不出时由解码步骤报告“无法读取”。
        }
    }

    private static BitmapEncoder? CreateEncoder(string path)
    {
        // JPEG is re-encoded at quality 95, so each pixel rewrite of a JPEG is lossy and repeated
        // rotations add up.
        return Ext(path) switch
        {
            "jpg" or "jpeg" => new JpegBitmapEncoder { QualityLevel = 95 },
            "png" => new PngBitmapEncoder(),
            "bmp" => new BmpBitmapEncoder(),
            "tif" or "tiff" => new TiffBitmapEncoder(),
            "gif" => new GifBitmapEncoder(),
            _ => null,
        };
    }
}
