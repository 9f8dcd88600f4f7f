using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// A VPN device that runs inside the client: it deploys the sites, reports their status and
/// carries their gateways' control channels.
/// </summary>
public interface IVpnDevice
{
    string Ip4 { get; }
    string Ip6 { get; }
    bool IsRedeploying { get; }

    event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
    event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    void Connect();

    bool WritePacket(byte[] pkt, int len);

    /// <summary>
    /// Deploys a VpnDeployment (JSON) with the client credential (p12) and the CA that the
    /// gateways' certificates must chain to.
    /// </summary>
    void Deploy(string deploymentJson, string p12, string ca);

    void SendToServer(VpnDriverControlChannelMessageContract contract);

    /// <summary>
    /// Hands a control-channel message that arrived from a site's gateway to the subscribers.
    /// </summary>
    void SendTo(string site, string msg);

    void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status,
        VpnErrorCode vpnErrorCode);

    void Restart();

    void Logout(bool undeploy = true);
}
