using PhotoDriveViewer.Localization;

namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>
/// An exponentially-smoothed remaining-time estimate to pair with <see cref="TransferProgress"/>,
/// rendered as an approximate phrase rather than a countdown.
///
/// Speed is sampled at most every <see cref="MinSampleInterval"/>; no estimate is shown
/// until a warmup period has passed, and once shown the phrase changes at most every
/// <see cref="DisplayInterval"/>.
/// </summary>
public sealed class TransferEtaEstimator
{
    public string? Text { get; private set; }

    /// <summary>
    /// Clears every sample, so the next Update starts a new baseline, warmup and display timer.
    /// </summary>
    public void Reset()
    {
        Text = null;
        _firstSampleTime = null;
        _lastSampleTime = null;
        _lastSampleBytes = 0;
        _lastSampleAssets = 0;
        _startBytes = 0;
        _startAssets = 0;
        _smoothedBytesPerSecond = null;
        _smoothedAssetsPerSecond = null;
        _lastDisplayChange = null;
    }

    /// <returns>
    /// The current estimate phrase, or the previously shown one (possibly null) when no
    /// new estimate is available or the display interval has not yet elapsed.
    /// </returns>
    public string? Update(TransferProgress progress, DateTime? now = null)
    {
        var time = now ?? DateTime.UtcNow;
        RecordSample(progress, time);
        string? candidate =
            IsWarmedUp(progress, time) && RemainingTime(progress) is { } remaining
                ? Phrase(remaining)
                : null;
        // If no estimate exists yet, keep the previous label (or stay blank).
        if (candidate == null)
            return Text;

        // The first estimate is shown at once, without waiting for DisplayInterval.
        if (Text == null)
        {
            Text = candidate;
            _lastDisplayChange = time;
            return Text;
        }

        if (_lastDisplayChange is { } last && time - last < DisplayInterval)
            return Text;

        // Only an actual change restarts the display timer. An identical phrase keeps the earlier
        // timestamp.
        if (candidate != Text)
        {
            Text = candidate;
            _lastDisplayChange = time;
        }

        return Text;
    }

    /// <summary>A deliberately coarse phrase for the current estimate - the underlying
    /// seconds value is only used to pick a bucket, never shown directly.</summary>
    public static string Phrase(TimeSpan remaining)
    {
        double seconds = Math.Max(0, remaining.TotalSeconds);
        if (seconds < 60)
            return Loc.Text("eta.under_one_minute");
        // Whole minutes here: 90 s shows about 2 minutes.
        if (seconds < 600)
            return Loc.Format("eta.about_minutes", Math.Max(1, (int)Math.Round(seconds / 60)));
        // Rounded to 5-minute steps up to 55 minutes: 1000 s (16.7 min) shows 15.
        if (seconds < 3300)
            return Loc.Format("eta.about_minutes", Math.Max(10, (int)Math.Round(seconds / 60 / 5) * 5));
        // Math.Round sends halves to the even number, so 9000 s (2.5 h) shows 2 hours.
        return Loc.Format("eta.about_hours", Math.Max(1, (int)Math.Round(seconds / 3600)));
    }

    private void RecordSample(TransferProgress progress, DateTime now)
    {
        // The first call only fixes the baseline, because one point gives no speed.
        if (_firstSampleTime == null)
        {
            _firstSampleTime = now;
            _startBytes = progress.CompletedByteCount;
            _startAssets = progress.CompletedAssetCount;
            _lastSampleTime = now;
            _lastSampleBytes = progress.CompletedByteCount;
            _lastSampleAssets = progress.CompletedAssetCount;
            return;
        }

        // Never let a byte counter that went backwards produce a negative speed sample
        // that averages away real progress.
        if (progress.CompletedByteCount < _lastSampleBytes)
        {
            // Moves the baseline down without sampling; the smoothed speeds keep their previous
            // values.
            _lastSampleTime = now;
            _lastSampleBytes = progress.CompletedByteCount;
            _lastSampleAssets = progress.CompletedAssetCount;
            return;
        }

        // Calls closer than MinSampleInterval leave the baseline alone, so their progress lands in
        // the next sample's delta.
        if (_lastSampleTime is not { } prior || now - prior < MinSampleInterval)
            return;

        var elapsed = (now - prior).TotalSeconds;
        if (elapsed <= 0)
            return;

        long byteDelta = progress.CompletedByteCount - _lastSampleBytes;
        int assetDelta = progress.CompletedAssetCount - _lastSampleAssets;
        // The baseline advances even when nothing completed, so a stall leaves the smoothed speed
        // unchanged rather than lowering it.
        _lastSampleTime = now;
        _lastSampleBytes = progress.CompletedByteCount;
        _lastSampleAssets = progress.CompletedAssetCount;
        if (byteDelta <= 0 && assetDelta <= 0)
            return;

        // Blend new observations with prior speed (0.28 / 0.72). Asset-only ticks
        // feed the asset rate for small photos.
        if (byteDelta > 0)
        {
            // Example: 1 MiB in 0.5 s implies 2 MiB/s. With a prior 1 MiB/s the blend is 0.28 × 2
            // + 0.72 × 1 = 1.28 MiB/s.
            double impliedBytes = byteDelta / elapsed;
            _smoothedBytesPerSecond = (_smoothedBytesPerSecond is { } prevB)
                ? Smoothing * impliedBytes + (1 - Smoothing) * prevB
                : impliedBytes;
        }

        if (assetDelta > 0)
        {
            double impliedAssets = assetDelta / elapsed;
            _smoothedAssetsPerSecond = (_smoothedAssetsPerSecond is { } prevA)
                ? Smoothing * impliedAssets + (1 - Smoothing) * prevA
                : impliedAssets;
        }
    }

    /// <summary>
    /// True once enough of the transfer has completed to base an estimate on. Byte-first:
    /// a byte warmup (up to about 2 MB) after the warmup window. A single early small
    /// asset only counts one second later.
    /// </summary>
    private bool IsWarmedUp(TransferProgress progress, DateTime now)
    {
        if (_firstSampleTime is not { } start)
            return false;

        var elapsed = now - start;
        if (elapsed < WarmupDuration)
            return false;

        // Clamped because the counters may drop below the starting baseline.
        long byteProgress = Math.Max(0, progress.CompletedByteCount - _startBytes);
        int assetProgress = Math.Max(0, progress.CompletedAssetCount - _startAssets);
        long byteThreshold = WarmupByteThreshold(progress.TotalByteCount);
        if (byteProgress >= byteThreshold)
            return true;

        // Tiny libraries cannot reach the byte threshold; count them only a second after
        // the warmup window.
        return assetProgress >= 1 && elapsed >= WarmupDuration + TimeSpan.FromSeconds(1);
    }

    private static long WarmupByteThreshold(long totalByteCount)
    {
        // Total 0 gives 2 MiB, 4 MiB gives 1 MiB, 400 KiB is raised to 256 KiB, and 100 MiB is
        // capped at 2 MiB. A total under 256 KiB cannot reach its threshold, so only the asset
        // condition applies.
        long oneQuarter = Math.Max(totalByteCount / 4, 0);
        if (oneQuarter <= 0)
            return WarmupBytes;
        return Math.Min(WarmupBytes, Math.Max(MinimumWarmupBytes, oneQuarter));
    }

    private TimeSpan? RemainingTime(TransferProgress progress)
    {
        // A complete byte phase is 0; otherwise prefer byte-rate vs remaining bytes,
        // then fall back to the asset rate.
        long bytesRemaining = progress.TotalByteCount - progress.CompletedByteCount;
        // The TotalByteCount check keeps an unknown zero total from reading as finished.
        if (bytesRemaining <= 0 && progress.TotalByteCount > 0)
            return TimeSpan.Zero;

        // Below 2 KiB/s the byte rate is ignored and the asset rate is tried instead.
        if (bytesRemaining > 0 && _smoothedBytesPerSecond is { } bytesPerSecond
            && bytesPerSecond >= MinimumSpeedBytesPerSecond)
        {
            return TimeSpan.FromSeconds(bytesRemaining / bytesPerSecond);
        }

        int assetsRemaining = progress.TotalAssetCount - progress.CompletedAssetCount;
        if (assetsRemaining <= 0 && progress.TotalAssetCount > 0)
            return TimeSpan.Zero;

        // Example: 50 assets left at 2 assets/s gives 25 s.
        if (assetsRemaining > 0 && _smoothedAssetsPerSecond is { } assetsPerSecond && assetsPerSecond > 0)
            return TimeSpan.FromSeconds(assetsRemaining / assetsPerSecond);

        return null;
    }

    // Exponential moving average weight for a new speed sample (0.28 new / 0.72 prior).
    private const double Smoothing = 0.28;

    // Skip the unreliable first seconds before any estimate is shown.
    private static readonly TimeSpan WarmupDuration = TimeSpan.FromSeconds(3);
    private const long WarmupBytes = 2 * 1024 * 1024;
    private const long MinimumWarmupBytes = 256 * 1024;
    // Minimum byte rate for a byte-based estimate. Tiny libraries still reach the asset
    // fallback inside RemainingTime.
    private const double MinimumSpeedBytesPerSecond = 2 * 1024;

    /// <summary>Minimum time between changes of the displayed phrase.</summary>
    private static readonly TimeSpan DisplayInterval = TimeSpan.FromMilliseconds(1500);

    /// <summary>Minimum time between two speed samples.</summary>
    private static readonly TimeSpan MinSampleInterval = TimeSpan.FromMilliseconds(400);

    private DateTime? _firstSampleTime;
    private DateTime? _lastSampleTime;
    private long _lastSampleBytes;
    private int _lastSampleAssets;
    private long _startBytes;
    private int _startAssets;
    private double? _smoothedBytesPerSecond;
    private double? _smoothedAssetsPerSecond;
    private DateTime? _lastDisplayChange;
}
