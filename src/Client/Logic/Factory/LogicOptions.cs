using Shared.Client.DeviceClaims;

namespace Shared.Client.Logic.Factory
{
    /// <summary>
    /// The program's options: its data folder, the UI it serves and its VPN device (the driver at
    /// the driver port, or the proxy device listening at the proxy and PAC ports).
    /// </summary>
    public record LogicOptions(string DataFolder, ClientType ClientType, bool ProxyMode, int DriverPort, ushort ProxyPort, ushort PacPort);
}
