using Shared.Client.Spa;

namespace Shared.Vpn;

/// <summary>
/// A site as the proxy device deploys it. Ip4 or Ip6 is null when that family has no address.
/// </summary>
public class VpnSite
{
    public string Name { get; set; }
    public string Ip4 { get; set; }
    public string Ip6 { get; set; }
    public List<string> Routes { get; set; } = new();
    public List<string> ExcludedRoutes { get; set; } = new();
    public List<VpnGateway> Gateways { get; set; } = new();
    public SpaConfigWithMode SpaConfigWithMode { get; set; }
    public bool EntitlementBasedRouting { get; set; }
}
