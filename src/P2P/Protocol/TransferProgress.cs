namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>
/// Progress of a listening session or import. When the byte total is known, the
/// fraction is based on bytes; otherwise it falls back to asset counts.
/// </summary>
public sealed class TransferProgress
{
    public int CompletedAssetCount { get; set; }
    public int TotalAssetCount { get; set; }
    public long CompletedByteCount { get; set; }
    public long TotalByteCount { get; set; }
    public string? CurrentFilename { get; set; }

    /// <summary>Local asset ID involved in the current status.</summary>
    public string? CurrentAssetID { get; set; }

    /// <summary>The per-file progress resets for each file, independent of the
    /// cumulative totals above.</summary>
    public long CurrentFileCompletedByteCount { get; set; }
    public long CurrentFileTotalByteCount { get; set; }

    public double FractionCompleted
    {
        get
        {
            if (TotalByteCount > 0) return Math.Min(1.0, (double)CompletedByteCount / TotalByteCount);
            if (TotalAssetCount > 0) return Math.Min(1.0, (double)CompletedAssetCount / TotalAssetCount);
            return 0;
        }
    }

    public TransferProgress Clone() => new()
    {
        CompletedAssetCount = CompletedAssetCount,
        TotalAssetCount = TotalAssetCount,
        CompletedByteCount = CompletedByteCount,
        TotalByteCount = TotalByteCount,
        CurrentFilename = CurrentFilename,
        CurrentAssetID = CurrentAssetID,
        CurrentFileCompletedByteCount = CurrentFileCompletedByteCount,
        CurrentFileTotalByteCount = CurrentFileTotalByteCount,
    };
}

/// <summary>Final result of an import session. Skipped/rejected files are expected (the
/// sender already matched most assets), so they aren't errors.</summary>
public sealed class ReceiveSummary
{
    /// <summary>Files written and indexed.</summary>
    public int StoredFileCount { get; set; }

    /// <summary>Files whose transfer failed.</summary>
    public int RejectedFileCount { get; set; }

    /// <summary>Assets never streamed because they were already backed up - either by
    /// ID or by matching filename.</summary>
    public int SkippedAssetCount { get; set; }

    public long StoredByteCount { get; set; }
}
