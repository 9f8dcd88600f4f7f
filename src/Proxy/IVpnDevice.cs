using Shared.Client.Logic.Components.VpnDriver.Contracts;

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

    /// <summary>
    /// Deploys a VpnDeployment (JSON) with the client credential (p12) and the CA that the
    /// gateways' certificates must chain to.
    /// </summary>
    void Deploy(string deploymentJson, string p12, string ca);

    void SendToServer(VpnDriverControlChannelMessageContract contract);

    void Logout(bool undeploy = true);
}
