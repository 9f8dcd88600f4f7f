using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Vpn
{
    /// <summary>
    /// A site as a VPN device deploys it: its addresses, routes and gateways.
    /// </summary>
    public class VpnSite
    {
        public string Name { get; set; }

        /// <summary>
        /// Null when no IPv4 address is allocated; likewise Ip6.
        /// </summary>
        public string Ip4 { get; set; }

        public string Ip6 { get; set; }

        public List<string> Routes { get; set; } = new();

        public List<string> ExcludedRoutes { get; set; } = new();

        public List<VpnGateway> Gateways { get; set; } = new();

        public SpaConfigWithMode SpaConfigWithMode { get; set; }

        public bool EntitlementBasedRouting { get; set; }
    }

    /// <summary>
    /// A gateway of a site, with the health that the device learns of it while connected.
    /// </summary>
    public class VpnGateway
    {
        public string Id { get; set; }

        public string Hostname { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// "tls", "dtls" or "quic".
        /// </summary>
        public string Protocol { get; set; } = "tls";

        public int Weight { get; set; }

        [JsonIgnore]
        public DateTime DeadAt { get; set; } = DateTime.MinValue;

        [JsonIgnore]
        public uint AppsTotal { get; set; }

        [JsonIgnore]
        public uint AppsUnhealthy { get; set; }

        [JsonIgnore]
        public DateTime AppsHealthTime { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// Down: no tunnel; Connected: tunnel up, not yet ready; Up: ready for traffic.
    /// </summary>
    public enum VpnSiteStatus
    {
        Down,
        Connected,
        Up
    }
}
