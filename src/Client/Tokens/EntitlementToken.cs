/*
 * An entitlement token as TokenParser builds it: the raw JWT string, the fields read from its
 * payload, and the site description (routes, gateways, brokers) deserialized from its site claim.
 */
namespace Shared.Client.Tokens;

/// <summary>
/// An entitlement token for one site: the raw JWT handed to the gateways and its payload.
/// </summary>
public class EntitlementToken
{
    public string Raw { get; }
    public EntitlementTokenInfo TokenInfo { get; }
    public SiteInfo SiteInfo { get; }

    public EntitlementToken(string raw, EntitlementTokenInfo tokenInfo, SiteInfo siteInfo)
    {
        Raw = raw;
        TokenInfo = tokenInfo;
        SiteInfo = siteInfo;
    }
}

/// <summary>
/// A struct, so every copy of the token info stands on its own.
/// </summary>
public struct EntitlementTokenInfo
{
    public string TokenId { get; set; }
    /// <summary>
    /// UTC, converted from the exp claim given in Unix seconds. It is null when the token has no
    /// exp.
    /// </summary>
    public DateTime? ExpirationTime { get; set; }
    public string? AllocatedIpv4 { get; set; }
    public string? AllocatedIpv6 { get; set; }
}

public class SiteInfo
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string? SpaKey { get; set; }
    public string? SpaKeyName { get; set; }
    public List<string>? Routes { get; set; }
    public List<string>? ExcludedRoutes { get; set; }
    /// <summary>
    /// Starts as an empty list, so a site without gateways gives an empty list rather than null.
    /// The same holds for ConnectionBrokers.
    /// </summary>
    public List<GatewayInfo> Gateways { get; set; } = new();
    public List<BrokerInfo> ConnectionBrokers { get; set; } = new();
    public bool EntitlementBasedRouting { get; set; }
    public int ApiVersion { get; set; }
}

public class GatewayInfo
{
    public string Name { get; set; }
    public string Host { get; set; }
    public VpnProtocol VpnProtocol { get; set; }
    public int Weight { get; set; }
}

public class BrokerInfo
{
    public string Name { get; set; }
    public string Host { get; set; }
}

public enum VpnProtocol
{
    Tls,
    Dtls,
    Quic
}
