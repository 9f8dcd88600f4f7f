using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Vpn;

/// <summary>
/// Turns the client's site configuration into what the proxy device deploys, and the device's site
/// states into the client's site statuses.
/// </summary>
public static class SiteConfigToDeploy
{
    private const int DefaultGatewayPort = 443;

    /// <summary>
    /// A gateway address is a host name or IP address with an optional port ("gw.example:8443",
    /// "[fd00::1]:8443"); without one the gateway listens on 443.
    /// </summary>
    public static VpnDeployment ToDeployment(SiteConfig siteConfig)
    {
        return new VpnDeployment
        {
            Sites = siteConfig.Sites.Select(site => new VpnSite
            {
                Name = site.Name,
                Ip4 = site.AllocatedIpv4,
                Ip6 = site.AllocatedIpv6,
                Routes = site.Routes ?? new(),
                ExcludedRoutes = site.ExcludedRoutes ?? new(),
                SpaConfigWithMode = site.SpaConfigWithMode,
                EntitlementBasedRouting = site.EntitlementBasedRouting,
                Gateways = site.Gateways.Select(gateway =>
                {
                    var address = new Uri("tls://" + gateway.Address);
                    return new VpnGateway
                    {
                        Id = gateway.Id,
                        Hostname = address.DnsSafeHost,
                        Port = address.Port == -1 ? DefaultGatewayPort : address.Port,
                        Protocol = gateway.Protocol ?? "tls",
                        Weight = gateway.Weight
                    };
                }).ToList()
            }).ToList()
        };
    }

    public static IEnumerable<KeyValuePair<string, SiteStatus>> ConvertToSiteStatus(string site, string gatewayId,
        string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode code)
    {
        var siteStatus = new SiteStatus
        {
            Status = status switch
            {
                VpnSiteStatus.Up => SiteStatus.Up,
                VpnSiteStatus.Connected => "connecting",
                _ => SiteStatus.Disconnected
            },
            Host = string.IsNullOrEmpty(gatewayHost) ? gatewayIp : gatewayHost,
            Ip = gatewayIp,
            VpnErrorCode = code
        };
        yield return new KeyValuePair<string, SiteStatus>(site, siteStatus);
    }
}
