namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>
/// Service discovery constants and protocol version checks for device pairing.
/// </summary>
public static class P2PService
{
    public const string Type = "_phototodrive._tcp";
    public const string Domain = "local.";

    /// <summary>Default TCP port for the service.</summary>
    public const ushort PreferredTcpPort = 47076;

    public const ushort ProtocolVersion = 1;
    public const ushort MinimumSupportedVersion = 1;

    /// <summary>True when versions overlap in this P2P protocol line.</summary>
    public static bool IsCompatible(ushort peerVersion) =>
        peerVersion >= MinimumSupportedVersion && peerVersion <= ProtocolVersion;

    public static class TxtKey
    {
        public const string ProtocolVersion = "v";
        public const string DeviceName = "n";
        public const string DeviceModel = "m";
        public const string DeviceIdentifier = "id";
    }
}
