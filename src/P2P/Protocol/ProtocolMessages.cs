/*
 * Defines the one-byte type codes for P2P frames and the enums carried inside control messages. It
 * also holds the JSON settings both peers must share and the exception raised for protocol
 * violations. Deserialize turns malformed JSON or a null result into P2PProtocolException with a
 * localized message naming the target type, so callers handle a single exception type.
 */
using System.Text.Json;
using PhotoDriveViewer.Localization;

namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>
/// These numbers are what FrameEncoder writes as the frame's type byte; renumbering a member
/// changes the wire format.
/// </summary>
public enum MessageType : byte
{
    Hello = 1,
    HelloAck = 2,
    PairingRequest = 3,
    PairingResult = 4,
    SessionBegin = 5,
    ManifestBatch = 6,
    ManifestEnd = 7,
    SkipListBatch = 8,
    SkipListEnd = 9,
    FileBegin = 10,
    FileChunk = 11,
    FileEnd = 12,
    FileAck = 13,
    SessionEnd = 14,
    Ping = 15,
    Pong = 16
}

public enum PairingVerifyOutcome
{
    Accepted,
    Rejected,
    RejectedAndCodeRegenerated
}

public enum PairingOutcome
{
    Accepted,
    Rejected,
    RejectedCodeRegenerated
}

public enum SessionEndReason
{
    Completed,
    CancelledByUser,
    PairingFailed,
    IncompatibleVersion,
    Error
}

public enum AssetKind
{
    Photo,
    Video,
    LivePhoto
}

public enum FileRole
{
    Primary,
    PairedVideo
}

public enum FileAckResult
{
    Stored,
    ChecksumMismatch,
    WriteFailed
}

/// <summary>A frame or message that breaks the protocol.</summary>
public sealed class P2PProtocolException : Exception
{
    public P2PProtocolException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>The JSON form of the control messages: camelCase names, enums as camelCase strings.</summary>
public static class P2PJson
{
    /// <summary>
    /// Enums travel as camelCase strings, e.g. RejectedCodeRegenerated becomes
    /// "rejectedCodeRegenerated", so renaming an enum member changes the wire text; property names
    /// are matched case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    public static T Deserialize<T>(byte[] payload)
    {
        try
        {
            // A payload of the JSON literal null deserializes to null and is rejected here.
            return JsonSerializer.Deserialize<T>(payload, Options)
                ?? throw new P2PProtocolException(Loc.Format("error.bad_payload", typeof(T).Name));
        }
        catch (JsonException ex)
        {
            throw new P2PProtocolException(Loc.Format("error.bad_payload", typeof(T).Name), ex);
        }
    }
}
