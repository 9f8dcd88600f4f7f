/*
 * An entitled site: its name, allocated addresses, gateways, connection brokers, routing flag,
 * included and excluded routes, and SPA settings. Values are read-only after construction and
 * serialize under the JSON names shown. Equality and the hash code both come from that JSON form.
 */
using System.Text.Json.Serialization;
using Shared.Client.Spa;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Sites.Types
{
    using Shared.Client.Logic.Components.Gateway.Types;

    /// <summary>
    /// One entitled site as the driver deploys it. Two sites are equal when all their values are.
    /// </summary>
    public class Site
    {
        public Site(string name, string allocatedIpv4, string allocatedIpv6, List<Gateway> gateways, List<ConnectionBroker> connectionBrokers,
            bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
        {
            Name = name;
            AllocatedIpv4 = allocatedIpv4;
            AllocatedIpv6 = allocatedIpv6;
            Gateways = gateways;
            ConnectionBrokers = connectionBrokers;
            EntitlementBasedRouting = entitlementBasedRouting;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            SpaConfigWithMode = spaConfigWithMode;
        }

        [JsonPropertyName("name")]
        public string Name { get; }

        [JsonPropertyName("ipv4")]
        public string AllocatedIpv4 { get; }

        [JsonPropertyName("ipv6")]
        public string AllocatedIpv6 { get; }

        [JsonPropertyName("gateways")]
        public List<Gateway> Gateways { get; }

        [JsonPropertyName("connection-brokers")]
        public List<ConnectionBroker> ConnectionBrokers { get; }

        [JsonPropertyName("entitlement-based-routing")]
        public bool EntitlementBasedRouting { get; }

        [JsonPropertyName("routes")]
        public List<string> Routes { get; }

        [JsonPropertyName("excluded-routes")]
        public List<string> ExcludedRoutes { get; }

        [JsonPropertyName("spa")]
        public SpaConfigWithMode SpaConfigWithMode { get; }

        /// <summary>
        /// Both sites are serialized and the strings compared, so list order counts: the same
        /// routes in another order make the sites unequal. Nested gateways and brokers compare by
        /// their serialized values, not by reference.
        /// </summary>
        public override bool Equals(object obj) => obj is Site other && Serializer.ToJson(this) == Serializer.ToJson(other);

        /// <summary>
        /// Taken from the same JSON as Equals, so equal sites always give equal hash codes. Each
        /// call serializes the site again.
        /// </summary>
        public override int GetHashCode() => Serializer.ToJson(this).GetHashCode();
    }
}
