// Stand-in for the identity provider behind SAML and OIDC sign-in (a sign-in service): it signs in
// the one configured user at once, without a form, and hands the result back to the client's
// loopback address (SAML: a signed response in the redirect; OIDC: an authorization code that the
// client redeems at the token endpoint with its PKCE verifier). The controller stand-in checks what
// the client presents through SignedInUser.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Tokens;

namespace Hosts.IdentityProvider;

public sealed class IdentityProviderHost : IDisposable
{
    public const string ClientId = "vpn-client";
    private readonly HttpListener _listener = new();
    private readonly RSA _key = RSA.Create(2048);
    private readonly ConcurrentDictionary<string, (string User, string Challenge, string RedirectUri)> _codes = new();
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();

    /// <summary>Port 0 picks a free one.</summary>
    public IdentityProviderHost(string user, int port)
    {
        User = user;
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
    }

    /// <summary>The user who is signed in by every sign-in.</summary>
    public string User { get; set; }
    public string Url { get; }
    public string SamlSsoUrl => Url + "saml/sso";
    public string OidcIssuer => Url + "oidc";

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    /// <summary>The user of a refresh token this provider handed out, or null.</summary>
    public string RefreshTokenUser(string refreshToken) =>
        refreshToken != null && _refreshTokens.TryGetValue(refreshToken, out var user) ? user : null;

    /// <summary>The user named by a SAML response ("saml") or ID token (the client id) that this
    /// provider signed and that has not expired, or null.</summary>
    public string SignedInUser(string token, string audience)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return null;
        try
        {
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!_key.VerifyData(signed, TokenParser.Base64UrlDecode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            var claims = JsonNode.Parse(TokenParser.Base64UrlDecode(parts[1]))!;
            if ((string)claims["aud"] != audience || (long)claims["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;
            return (string)claims["sub"];
        }
        catch (FormatException) { return null; }
        catch (JsonException) { return null; }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var query = request.QueryString;
            switch (request.Url!.AbsolutePath)
            {
                case "/saml/sso" when IsLoopback(query["RelayState"]):
                    // The SAML response here is a JWT signed with RS256 and carried in the
                    // redirect's query string, unlike a SAML identity provider, whose response is
                    // a signed XML document.
                    Redirect(response, query["RelayState"], $"SAMLResponse={Uri.EscapeDataString(CreateToken("saml"))}");
                    break;
                case "/oidc/authorize" when query["client_id"] == ClientId && IsLoopback(query["redirect_uri"]) &&
                                            query["code_challenge_method"] == "S256":
                    var code = RandomNumberGenerator.GetHexString(32, true);
                    _codes[code] = (User, query["code_challenge"], query["redirect_uri"]);
                    Redirect(response, query["redirect_uri"], $"code={code}&state={Uri.EscapeDataString(query["state"] ?? "")}");
                    break;
                case "/oidc/token" when request.HttpMethod == "POST":
                    Token(request, response);
                    break;
                default:
                    response.StatusCode = 400;
                    break;
            }
        }
        finally
        {
            response.Close();
        }
    }

    private void Token(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var reader = new StreamReader(request.InputStream);
        var form = System.Web.HttpUtility.ParseQueryString(reader.ReadToEnd());
        string user = null;
        if (form["grant_type"] == "authorization_code" && _codes.TryRemove(form["code"] ?? "", out var grant) &&
            grant.RedirectUri == form["redirect_uri"] && grant.Challenge ==
            TokenParser.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? ""))))
        {
            user = grant.User;
        }
        else if (form["grant_type"] == "refresh_token" && _refreshTokens.TryGetValue(form["refresh_token"] ?? "", out var owner))
        {
            user = owner;
        }

        if (user == null)
        {
            response.StatusCode = 400;
            Write(response, new JsonObject { ["error"] = "invalid_grant" });
            return;
        }

        var refreshToken = RandomNumberGenerator.GetHexString(40, true);
        _refreshTokens[refreshToken] = user;
        // The token response has no access_token, unlike an OAuth 2.0 token endpoint, which must
        // return one in every successful response, so the client gets only the ID token and a
        // refresh token.
        Write(response, new JsonObject
        {
            ["id_token"] = CreateToken(ClientId, user), ["refresh_token"] = refreshToken,
            ["token_type"] = "Bearer", ["expires_in"] = 3600
        });
    }

    private string CreateToken(string audience, string user = null)
    {
        var header = TokenParser.Base64UrlEncode(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new JsonObject
        {
            ["iss"] = Url, ["sub"] = user ?? User, ["preferred_username"] = user ?? User, ["aud"] = audience,
            ["iat"] = now, ["exp"] = now + 3600
        };
        var payload = TokenParser.Base64UrlEncode(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        return $"{header}.{payload}.{TokenParser.Base64UrlEncode(signature)}";
    }

    private static bool IsLoopback(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "http" && IPAddress.TryParse(uri.Host, out var ip) && IPAddress.IsLoopback(ip);

    private static void Redirect(HttpListenerResponse response, string target, string query)
    {
        response.StatusCode = 302;
        response.RedirectLocation = target + (target.Contains('?') ? "&" : "?") + query;
    }

    private static void Write(HttpListenerResponse response, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.ContentType = "application/json";
        response.OutputStream.Write(bytes);
    }

    public void Dispose()
    {
        _listener.Close();
        _key.Dispose();
    }
}
