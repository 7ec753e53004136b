/*
 * Plain settable classes, one per JSON control payload, shaped for System.Text.Json with default
 * initializers so strings and lists start non-null when a property is absent from the JSON. The
 * batch messages carry a SessionID together with a BatchIndex, and the matching End messages carry
 * a BatchCount. AssetDescriptor nests FileDescriptorDto entries and derives its total size and
 * main file from them without sending either.
 */
using System.Text.Json.Serialization;

namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>
/// JSON DTOs for the control messages.
/// </summary>
public sealed class Hello
{
    /// <summary>
    /// Defaults to 1 both for new instances and when a received JSON object omits the field.
    /// </summary>
    public ushort ProtocolVersion { get; set; } = 1;
    public DeviceInfoDto Device { get; set; } = new();
}

public sealed class HelloAck
{
    public ushort ProtocolVersion { get; set; } = 1;
    public DeviceInfoDto Device { get; set; } = new();
    public bool RequiresPairing { get; set; }
}

public sealed class PairingRequest
{
    public string Code { get; set; } = "";
}

public sealed class PairingResult
{
    public PairingOutcome Outcome { get; set; }
    public int RemainingAttempts { get; set; }
}

public sealed class SessionBegin
{
    public Guid SessionID { get; set; }
    public int AssetCount { get; set; }
    public long DeclaredByteCount { get; set; }
}

public sealed class FileDescriptorDto
{
    public FileRole Role { get; set; }
    public string Filename { get; set; } = "";
    public long ByteCount { get; set; }
}

public sealed class AssetDescriptor
{
    public string AssetID { get; set; } = "";
    public AssetKind Kind { get; set; }
    public List<FileDescriptorDto> Files { get; set; } = new();
    public DateTime? CreationDate { get; set; }
    public DateTime? ModificationDate { get; set; }
    public string? QuickFingerprint { get; set; }

    /// <summary>
    /// Recomputed from Files on every read and kept off the wire; for files of 3000 and 1500 bytes
    /// it gives 4500, and 0 for an empty list. Enumerable.Sum over long is checked, so a total
    /// beyond long.MaxValue throws OverflowException.
    /// </summary>
    [JsonIgnore]
    public long DeclaredByteCount => Files.Sum(f => f.ByteCount);

    /// <summary>
    /// Prefers the first file whose Role is Primary, else the first file of any role, and is null
    /// only when Files is empty; for a non-Primary entry followed by a Primary one it returns the
    /// second entry.
    /// </summary>
    [JsonIgnore]
    public FileDescriptorDto? PrimaryFile =>
        Files.FirstOrDefault(f => f.Role == FileRole.Primary) ?? Files.FirstOrDefault();
}

public sealed class ManifestBatch
{
    public Guid SessionID { get; set; }
    public int BatchIndex { get; set; }
    public List<AssetDescriptor> Entries { get; set; } = new();
}

public sealed class ManifestEnd
{
    public Guid SessionID { get; set; }
    public int BatchCount { get; set; }
}

public sealed class SkipListBatch
{
    public Guid SessionID { get; set; }
    public int BatchIndex { get; set; }
    public List<string> AssetIDs { get; set; } = new();
}

public sealed class SkipListEnd
{
    public Guid SessionID { get; set; }
    public int BatchCount { get; set; }
}

public sealed class FileBegin
{
    public string AssetID { get; set; } = "";
    public int FileIndex { get; set; }
    public string Filename { get; set; } = "";
    public long DeclaredByteCount { get; set; }
}

public sealed class FileEnd
{
    public string AssetID { get; set; } = "";
    public int FileIndex { get; set; }
    public long ByteCount { get; set; }

    /// <summary>Raw (un-complemented) CRC-32 of the file bytes.</summary>
    [JsonPropertyName("crc32")]
    public uint Crc32 { get; set; }
}

public sealed class FileAck
{
    public string AssetID { get; set; } = "";
    public int FileIndex { get; set; }
    public FileAckResult Result { get; set; }
    public string? Message { get; set; }
}

public sealed class SessionEnd
{
    public SessionEndReason Reason { get; set; }
    public string? Message { get; set; }
}

/// <summary>A device as it introduces itself: display name, model and stable id.</summary>
public sealed class DeviceInfoDto
{
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string Identifier { get; set; } = "";
}
