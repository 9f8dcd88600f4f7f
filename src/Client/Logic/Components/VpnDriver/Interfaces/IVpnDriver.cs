using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    /// The VPN device that carries the sites' tunnels.
    /// </summary>
    public interface IVpnDriver
    {
        string DriverName { get; }

        bool Connected { get; }

        /// <summary>
        /// True while the deployed sites differ from the last configuration asked for.
        /// </summary>
        bool OutOfSync { get; }

        event SiteStatusChangedDelegate OnSiteStatusChanged;
        event ErrorDelegate OnError;
        event ConnectionChangedDelegate OnConnectionChanged;
        event NetworkIdleStatusDelegate OnNetworkIdleStatus;

        void Connect();

        void Close();

        void SetLogLevel(LogLevel logLevel);

        void LogExtraInfo();

        void SynchronizeSiteConfig(SiteConfig siteConfig);

        void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways);
    }

    /// <summary>
    /// Carries the sites' control-channel messages through the VPN device.
    /// </summary>
    public interface IVpnDriverControlChannelCommunication
    {
        bool Connected { get; }

        event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        event ConnectionChangedDelegate OnConnectionChanged;

        void SendControlChannelMessage(Contracts.VpnDriverControlChannelMessageContract contract);
    }
}
