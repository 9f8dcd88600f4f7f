using Shared.Utility.Json;

namespace Shared.Vpn;

/// <summary>
/// The sites, DNS and proxy auto-config policy that the proxy device deploys. Two deployments are
/// equal when their configuration is; what the device learns about gateways while it runs is not
/// part of it.
/// </summary>
public class VpnDeployment
{
    public List<VpnSite> Sites { get; set; } = new();
    public List<string> DnsServers { get; set; }
    public List<string> SearchDomains { get; set; }
    public string ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigUrlPersist { get; set; }

    public override bool Equals(object obj) => obj is VpnDeployment other && Serializer.ToJson(this) == Serializer.ToJson(other);

    public override int GetHashCode() => Serializer.ToJson(this).GetHashCode();
}
