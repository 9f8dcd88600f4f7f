using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void ClaimsTokenUpdated(AuthenticationData? authenticationData);
public delegate Task EntitlementTokensUpdated(AuthorizationData authorizationData);

/// <summary>
/// Holds the tokens of one session. A gateway's request to renew a token is kept as a due time
/// that the controller logic acts on.
/// </summary>
public interface ITokenProvider
{
    event ClaimsTokenUpdated OnClaimsTokenUpdated;
    event EntitlementTokensUpdated OnEntitlementTokensUpdated;

    /// <summary>Setting it replaces the claims token of the held authentication data.</summary>
    ClaimsToken? ClaimsToken { get; set; }
    AuthenticationData? AuthenticationData { get; set; }
    AuthorizationData? AuthorizationData { get; set; }
    TokenValidity ClaimsTokenValidity { get; set; }
    TokenValidity EntitlementTokensValidity { get; set; }

    /// <summary>When the claims token must be renewed (set by UpdateTokenId, cleared by a new token).</summary>
    DateTime? ClaimsTokenUpdateDue { get; }
    /// <summary>When the entitlement tokens must be renewed (set by UpdateTokenId, cleared by new tokens).</summary>
    DateTime? EntitlementTokensUpdateDue { get; }
    /// <summary>Set when a gateway found the claims token invalid and asked for a refresh.</summary>
    bool ClaimsTokenRefreshRequested { get; }

    EntitlementToken? GetEntitlementToken(string siteName);
    bool RefreshClaimsToken(string tokenId);
    bool UpdateTokenId(string tokenId, int secondsLeft);
}
