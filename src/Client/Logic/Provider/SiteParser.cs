/*
 * Builds a Site from an entitlement token. It copies the site name, routes, excluded routes,
 * gateways, connection brokers and entitlement-based routing setting from the site info, the
 * allocated IPv4 and IPv6 addresses from the token info, and attaches the given SPA configuration.
 */
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider
{
    public static class SiteParser
    {
        public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            var name = entitlementToken.SiteInfo.Name;
            // Missing route lists become empty lists. Gateways and ConnectionBrokers get no such
            // fallback and are enumerated directly, so they must be non-null.
            var routes = entitlementToken.SiteInfo.Routes ?? new();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new();
            var ipv4 = entitlementToken.TokenInfo.AllocatedIpv4;
            var ipv6 = entitlementToken.TokenInfo.AllocatedIpv6;
            // Each gateway's protocol is stored as the VpnProtocol value's name in lower case.
            var gateways = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo => new Gateway(gatewayInfo.Name,
                gatewayInfo.Host,
                gatewayInfo.VpnProtocol.ToString().ToLower(),
                gatewayInfo.Weight)).ToList();
            var brokers = entitlementToken.SiteInfo.ConnectionBrokers.Select(broker => new ConnectionBroker(broker.Name, broker.Host)).ToList();
            return new(name, ipv4, ipv6, gateways, brokers,
                entitlementToken.SiteInfo.EntitlementBasedRouting, routes, excludedRoutes, spaConfigWithMode);
        }
    }
}
