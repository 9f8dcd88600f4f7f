using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// The in-process proxy device as the client's VPN driver: it deploys the site configuration with
/// the current VPN credential and CA, reports the sites' status and carries their control channels.
/// A deployment runs on its own thread, because the device returns only once a site is connected
/// or none is still trying; OutOfSync holds until then.
/// </summary>
public class ProxyVpnDriver : IVpnDriver, IVpnDriverControlChannelCommunication
{
    private readonly IVpnDevice _device;
    private readonly ICertificateProvider _certificateProvider;
    private (SiteConfig SiteConfig, string VpnCertificate, string CaCertificate)? _deployed;
    private Task _deploying = Task.CompletedTask;

    public ProxyVpnDriver(ICertificateProvider certificateProvider, IVpnDevice device)
    {
        _certificateProvider = certificateProvider;
        _device = device;
        _device.OnSiteStatusChanged += HandleSiteStatusChanged;
        _device.OnControlChannelMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
        _device.OnControlChannelErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public string DriverName => "VPN proxy device";

    public bool Connected { get; private set; }

    public bool OutOfSync { get; private set; }

    public event SiteStatusChangedDelegate OnSiteStatusChanged;
    public event ErrorDelegate OnError;
    public event ConnectionChangedDelegate OnConnectionChanged;
    public event NetworkIdleStatusDelegate OnNetworkIdleStatus;
    public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    public void Connect()
    {
        _device.Connect();
        Connected = true;
        OnConnectionChanged?.Invoke(true);
    }

    /// <summary>
    /// Logs out of every site, which restores the user's proxy settings.
    /// </summary>
    public void Close()
    {
        _device.Logout();
        _deployed = null;
        if (Connected)
        {
            Connected = false;
            OnConnectionChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// The device writes to the client's own log, so the level needs no passing on.
    /// </summary>
    public void SetLogLevel(LogLevel logLevel)
    {
    }

    public void LogExtraInfo()
    {
        Log.Info($"{DriverName}: IPv4 '{_device.Ip4}', IPv6 '{_device.Ip6}', redeploying {_device.IsRedeploying}, " +
                 $"deployed sites: {string.Join(", ", _deployed?.SiteConfig.Sites.Select(site => site.Name) ?? [])}");
    }

    /// <summary>
    /// Deploys when the configuration, the VPN credential or the CA changed; a configuration
    /// without sites logs out. A change that arrives while a deployment runs waits for the next call.
    /// </summary>
    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        var wanted = (siteConfig, _certificateProvider.VpnCertificate, _certificateProvider.CaCertificate);
        if (wanted.Equals(_deployed))
        {
            return;
        }

        OutOfSync = true;
        if (!_deploying.IsCompleted)
        {
            return;
        }

        _deployed = wanted;
        if (siteConfig.Sites.Count == 0)
        {
            _device.Logout();
            OutOfSync = false;
            return;
        }

        var deployment = Serializer.ToJson(SiteConfigToDeploy.ToDeployment(siteConfig));
        _deploying = Task.Run(() =>
        {
            try
            {
                _device.Deploy(deployment, wanted.VpnCertificate, wanted.CaCertificate);
            }
            catch (Exception e)
            {
                Log.Error($"{DriverName}: deployment failed: {e.Message}");
                _deployed = null;
            }

            OutOfSync = false;
        });
    }

    /// <summary>
    /// A gateway is dropped together with a change of its site's gateway list. Deploying that
    /// configuration closes every tunnel and connects each site to a gateway of its new list.
    /// </summary>
    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways)
    {
        Log.Info($"{DriverName}: dropping {string.Join(", ", disconnectedGateways.Select(gateway => $"'{gateway.SiteId}/{gateway.GatewayId}'"))} " +
                 "with the next deployment.");
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) => _device.SendToServer(contract);

    /// <summary>
    /// Subscribers get a copy: the device keeps changing its own statuses.
    /// </summary>
    private void HandleSiteStatusChanged(Sites sites, string ip4, string ip6)
    {
        var copy = new Sites(sites.Statuses.ToDictionary(pair => pair.Key, pair => new SiteStatus
        {
            Status = pair.Value.Status,
            Host = pair.Value.Host,
            Ip = pair.Value.Ip,
            VpnErrorCode = pair.Value.VpnErrorCode
        }));
        OnSiteStatusChanged?.Invoke(copy, ip4, ip6);
        foreach (var (site, status) in copy.Statuses.Where(pair => pair.Value.VpnErrorCode != VpnErrorCode.None))
        {
            OnError?.Invoke(status.VpnErrorCode, $"Site '{site}': {status.VpnErrorCode}");
        }
    }
}
