using Makaretu.Dns;
using PhotoDriveViewer.P2P.Protocol;

namespace PhotoDriveViewer.P2P.Transport;

/// <summary>
/// Announces this PC to the phone app by DNS-SD (multicast DNS on the local network) while
/// receiving; disposing it says goodbye. Never started by tests.
/// </summary>
public sealed class ServiceAdvertiser : IDisposable
{
    private readonly ServiceDiscovery _discovery;
    private readonly ServiceProfile _profile;

    public ServiceAdvertiser(DeviceInfoDto device, int port)
    {
        _profile = new ServiceProfile(device.Name, P2PService.Type, (ushort)port);
        _profile.AddProperty(P2PService.TxtKey.ProtocolVersion, P2PService.ProtocolVersion.ToString());
        _profile.AddProperty(P2PService.TxtKey.DeviceName, device.Name);
        _profile.AddProperty(P2PService.TxtKey.DeviceModel, device.Model);
        _profile.AddProperty(P2PService.TxtKey.DeviceIdentifier, device.Identifier);
        _discovery = new ServiceDiscovery();
        _discovery.Advertise(_profile);
    }

    public void Dispose()
    {
        try
        {
            _discovery.Unadvertise(_profile);
        }
        catch
        {
            // The network may be gone already.
        }

        _discovery.Dispose();
    }
}
