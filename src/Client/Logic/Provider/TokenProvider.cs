/*
 * Holds the login data, claims token and entitlement tokens of a session, with their validity and
 * renewal times. Setting a token clears its due time, and for the claims token also the refresh
 * request, then raises the matching event. UpdateTokenId and RefreshClaimsToken record requests by
 * token id, which callers read through the due times and the flag.
 */
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

public class TokenProvider : ITokenProvider
{
    /// <summary>
    /// The claims token is kept both here and inside this object, and the setters keep the two in
    /// step.
    /// </summary>
    private AuthenticationData? _authenticationData;
    private ClaimsToken? _claimsToken;
    private AuthorizationData? _authorizationData;
    /// <summary>
    /// The stored validity; the getters below may report it as Expired or NotValidYet.
    /// </summary>
    private TokenValidity _claimsTokenValidity;
    private TokenValidity _entitlementTokensValidity;

    public event ClaimsTokenUpdated OnClaimsTokenUpdated;
    public event EntitlementTokensUpdated OnEntitlementTokensUpdated;

    public DateTime? ClaimsTokenUpdateDue { get; private set; }
    public DateTime? EntitlementTokensUpdateDue { get; private set; }
    public bool ClaimsTokenRefreshRequested { get; private set; }

    public ClaimsToken? ClaimsToken
    {
        get => _claimsToken;
        set
        {
            _claimsToken = value;
            ClaimsTokenUpdateDue = null;
            ClaimsTokenRefreshRequested = false;
            // Clearing the claims token also drops the login data and raises no event.
            if (value == null)
            {
                _authenticationData = null;
                return;
            }

            if (_authenticationData != null)
            {
                _authenticationData.ClaimsToken = value;
            }

            // The event carries the login data, which may be null when only a token was set.
            OnClaimsTokenUpdated?.Invoke(_authenticationData);
        }
    }

    public AuthenticationData? AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            _claimsToken = value?.ClaimsToken;
            ClaimsTokenUpdateDue = null;
            ClaimsTokenRefreshRequested = false;
            // Raised even when the value is null.
            OnClaimsTokenUpdated?.Invoke(value);
        }
    }

    public AuthorizationData? AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            EntitlementTokensUpdateDue = null;
            // A null value clears the tokens without raising an event.
            if (value != null)
            {
                OnEntitlementTokensUpdated?.Invoke(value);
            }
        }
    }

    /// <summary>
    /// As last set, except that a token past its expiry is Expired and one before its start is
    /// NotValidYet.
    /// </summary>
    public TokenValidity ClaimsTokenValidity
    {
        get => Check(_claimsTokenValidity, _claimsToken?.Info.NotBefore, _claimsToken?.Info.Expiration);
        set => _claimsTokenValidity = value;
    }

    public TokenValidity EntitlementTokensValidity
    {
        // Entitlement tokens have no start time, and the earliest expiry among them counts.
        get => Check(_entitlementTokensValidity, null,
            _authorizationData?.Tokens.Select(token => token.TokenInfo.ExpirationTime).Min());
        set => _entitlementTokensValidity = value;
    }

    private static TokenValidity Check(TokenValidity validity, DateTime? notBefore, DateTime? expiration)
    {
        // Any stored state other than Valid is returned unchanged.
        if (validity != TokenValidity.Valid)
        {
            return validity;
        }

        var now = DateTime.UtcNow;
        // Comparisons with a missing date are false, so such a token stays Valid. With an expiry
        // of 10:00 checked at 10:05 the result is Expired; expiry is checked before the start
        // time.
        return expiration < now ? TokenValidity.Expired : notBefore > now ? TokenValidity.NotValidYet : validity;
    }

    /// <summary>
    /// Returns the first token whose site name matches, or null.
    /// </summary>
    public EntitlementToken? GetEntitlementToken(string siteName) =>
        _authorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteName);

    /// <summary>True when the id is the current claims token's: a refresh is then requested.</summary>
    public bool RefreshClaimsToken(string tokenId)
    {
        if (_claimsToken?.Info.TokenId != tokenId)
        {
            return false;
        }

        Log.Info($"Refresh of claims token {tokenId} requested.");
        ClaimsTokenRefreshRequested = true;
        return true;
    }

    /// <summary>
    /// Schedules the renewal of the claims token or the entitlement tokens whose id this is, the
    /// given seconds from now (0 = now). False when no held token has this id.
    /// </summary>
    public bool UpdateTokenId(string tokenId, int secondsLeft)
    {
        // Negative seconds count as 0: -5 means now, and 300 means five minutes from now.
        var due = DateTime.UtcNow.AddSeconds(Math.Max(0, secondsLeft));
        // The claims token is checked before the entitlement tokens.
        if (_claimsToken?.Info.TokenId == tokenId)
        {
            ClaimsTokenUpdateDue = due;
        }
        else if (_authorizationData?.Tokens.Exists(token => token.TokenInfo.TokenId == tokenId) == true)
        {
            EntitlementTokensUpdateDue = due;
        }
        else
        {
            return false;
        }

        Log.Info($"Renewal of token {tokenId} due at {due:u}.");
        return true;
    }
}
