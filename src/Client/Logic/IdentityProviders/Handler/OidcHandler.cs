/*
 * Signs in through OpenID Connect. RenewToken first tries the kept refresh token at the token
 * endpoint, blocking on RedeemAsync. Only when that fails, or a user switch is asked for, does it
 * make a new PKCE verifier and state and start the browser sign-in; the browser callback checks
 * the state and redeems the returned code. RedeemAsync is the only place that writes the tokens
 * and username to the provider and the refresh token to secure storage. Retry resends the link
 * built from the verifier and state of the last RenewToken.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Structs;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// OpenID Connect sign-in with the authorization code flow and PKCE, the code coming back to the
/// loopback address. A kept refresh token renews the tokens without the browser.
/// </summary>
public class OidcHandler : ProviderHandler
{
    /// <summary>
    /// One client is shared by all handlers, so the 30 second timeout applies to every token
    /// request.
    /// </summary>
    private static readonly HttpClient TokenClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly OidcProvider _provider;
    private readonly ISecureStorage _secureStorage;
    /// <summary>
    /// Set by RenewToken and read later by the browser callback, CreateLink and Retry, so these
    /// must stay unchanged while a sign-in is open.
    /// </summary>
    private string _codeVerifier;
    private string _state;

    public OidcHandler(IActionCenter actionCenter, OidcProvider provider, ISecureStorage secureStorage)
        : base(actionCenter)
    {
        _provider = provider;
        _secureStorage = secureStorage;
    }

    public override bool RenewToken(Guid? thread, bool switchUser = false, bool useThreadMessageLoop = false,
        Action onBrowserClose = null)
    {
        if (string.IsNullOrEmpty(_provider.AuthorizationUrl) || string.IsNullOrEmpty(_provider.TokenUrl))
        {
            throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }

        // A user switch skips the refresh token, which would sign in the same user again.
        if (!switchUser && !string.IsNullOrEmpty(_provider.RefreshToken) &&
            RedeemAsync(new() { ["grant_type"] = "refresh_token", ["refresh_token"] = _provider.RefreshToken })
                .GetAwaiter().GetResult())
        {
            return true;
        }

        // 32 random bytes give a 43-character base64url verifier, which is within the 43 to 128
        // characters PKCE allows; the 16-byte state gives 22 characters.
        _codeVerifier = TokenParser.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        _state = TokenParser.Base64UrlEncode(RandomNumberGenerator.GetBytes(16));
        StartBrowserSignIn(() => CreateLink(switchUser), thread, async result =>
        {
            // A callback whose state differs from this sign-in's state, or that carries no code,
            // is refused.
            if (result["state"] != _state || string.IsNullOrEmpty(result["code"]))
            {
                throw new ErrorMessageException(DisplayMessages.SamlFailed);
            }

            await RedeemAsync(new()
            {
                ["grant_type"] = "authorization_code", ["code"] = result["code"], ["redirect_uri"] = RedirectUri,
                ["code_verifier"] = _codeVerifier, ["client_id"] = _provider.ClientId
            });
        }, onBrowserClose);
        // False means there are no tokens yet; they arrive later through the callback.
        return false;
    }

    /// <summary>
    /// Expects RenewToken to have run first, because the link reuses its verifier and state.
    /// </summary>
    public void Retry(bool switchUser, Guid? liveAppInstance)
    {
        SendLink(CreateLink(switchUser), liveAppInstance);
    }

    private string CreateLink(bool switchUser)
    {
        // The S256 challenge is the base64url of the SHA-256 of the verifier's ASCII bytes; the
        // token endpoint checks it against code_verifier.
        var challenge = TokenParser.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(_codeVerifier)));
        var query = new Dictionary<string, string>
        {
            ["response_type"] = "code", ["client_id"] = _provider.ClientId, ["redirect_uri"] = RedirectUri,
            ["scope"] = _provider.Scope ?? "openid", ["state"] = _state, ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256"
        };
        if (switchUser)
        {
            // Asks the provider to show its login page even when a session already exists there.
            query["prompt"] = "login";
        }

        // An authorization URL that already has a query gets the parameters after '&'.
        var separator = _provider.AuthorizationUrl.Contains('?') ? '&' : '?';
        return _provider.AuthorizationUrl + separator +
               string.Join("&", query.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value ?? "")}"));
    }

    /// <summary>
    /// Redeems a grant at the token endpoint. A refused grant drops the refresh token and gives
    /// false; an unreachable provider throws IOErrorMessageException.
    /// </summary>
    private async Task<bool> RedeemAsync(Dictionary<string, string> grant)
    {
        HttpResponseMessage response;
        try
        {
            response = await TokenClient.PostAsync(_provider.TokenUrl, new FormUrlEncodedContent(grant));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Network failures and timeouts throw. An HTTP error answer does not throw and is
            // handled below as a refusal.
            throw new IOErrorMessageException(e.Message);
        }

        // A failed status passes null, which ReadTokens treats as no tokens.
        var (idToken, refreshToken) = ReadTokens(response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null);
        if (idToken == null)
        {
            Log.Warn($"Identity provider refused the {grant["grant_type"]} grant (HTTP {(int)response.StatusCode}).");
            // Any refused grant, including an authorization code, drops the kept refresh token
            // from memory and storage, so the next RenewToken goes to the browser.
            _provider.RefreshToken = null;
            _secureStorage.RemoveOidcRefreshToken(_provider.Name);
            return false;
        }

        _provider.IdToken = idToken;
        // A provider need not send a new refresh token; when it doesn't, the old one is kept.
        _provider.RefreshToken = refreshToken ?? _provider.RefreshToken;
        _provider.Username = ReadUsername(_provider.IdToken) ?? _provider.Username;
        _secureStorage.StoreOidcRefreshToken(_provider.Name,
            new OidcRefreshToken { Username = _provider.Username, RefreshToken = _provider.RefreshToken }.ToJson());
        return true;
    }

    /// <summary>The ID and refresh tokens of a token response; nulls for a body that is not one.</summary>
    private static (string IdToken, string RefreshToken) ReadTokens(string body)
    {
        try
        {
            // A null or empty body parses "" and throws JsonException, which gives (null, null).
            using var tokens = JsonDocument.Parse(body ?? "");
            var root = tokens.RootElement;
            return (root.TryGetProperty("id_token", out var id) ? id.GetString() : null,
                root.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() : null);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    private static string ReadUsername(string idToken)
    {
        try
        {
            // The claims are the second dot-separated part of the JWT. A token without that part
            // decodes "" and fails to parse, which gives null.
            using var claims = JsonDocument.Parse(TokenParser.Base64UrlDecode(idToken.Split('.').ElementAtOrDefault(1) ?? ""));
            return claims.RootElement.TryGetProperty("preferred_username", out var name) ? name.GetString() : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
