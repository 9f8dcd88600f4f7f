// Stand-in for a gateway's control channel: the JSON-RPC session that a gateway keeps with each
// client (login, update-tokens, unreachable-sites, and the prompts, remedies, notices and apps a
// gateway pushes once a session is up, the site's gateways relayed among them).
// The VPN driver stand-in carries it; the proxy-mode gateway endpoint can carry it too.
using System.Text.Json.Nodes;
using Shared.Client.Tokens;

namespace Hosts.Driver;

public enum TokenState
{
    Valid,
    Invalid,
    Expired,
    Revoked
}

/// <summary>
/// A token as its issuer knows it.
/// </summary>
public record IssuedToken(string Id, TokenState State);

public class GatewayOptions
{
    /// <summary>
    /// Tells what the issuer knows of a raw token; null when it never issued it.
    /// </summary>
    public Func<string, IssuedToken?> ReadToken { get; set; } = _ => null;

    /// <summary>
    /// What the gateway pushes a moment after the first login of a session: "display-message",
    /// "token-renewal-notification", "session-removed", "send-logs", "app-update", "gateway-config-relay",
    /// and the remedies "otp-authentication", "password-authentication", "reason", "remedy-actions-one-of".
    /// </summary>
    public List<string> PushAfterLogin { get; set; } = new();

    /// <summary>
    /// The identity provider whose claims the OTP and password remedies ask for.
    /// </summary>
    public string RemedyProviderId { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// The apps that "app-update" publishes: id and launch URL.
    /// </summary>
    public Dictionary<string, string> Apps { get; set; } = new();

    /// <summary>
    /// The gateways that "gateway-config-relay" relays, by site name.
    /// </summary>
    public Dictionary<string, List<GatewayInfo>> RelayedGateways { get; set; } = new();
}

/// <summary>
/// Answers one site's control channel from the requests it gets; returns the messages to send back.
/// </summary>
public class GatewayControlChannel
{
    // The gateway's error codes: NoSession 0, ClaimsTokenInvalid 3, EntitlementTokenInvalid 4,
    // ClaimsTokenExpired 5, EntitlementTokenExpired 6, EntitlementTokenRevoked 7,
    // ClaimsTokenRevoked 8, UntrustedClaimsTokenInvalid 9.
    private static readonly Dictionary<TokenState, int> ClaimsErrors = new() { [TokenState.Invalid] = 3, [TokenState.Expired] = 5, [TokenState.Revoked] = 8 };
    private static readonly Dictionary<TokenState, int> EntitlementErrors = new() { [TokenState.Invalid] = 4, [TokenState.Expired] = 6, [TokenState.Revoked] = 7 };

    private readonly string _siteName;
    private readonly GatewayOptions _options;
    private readonly Func<JsonNode, Task> _send;
    private string? _claimsTokenId;
    private bool _pushed;
    private int _pushId;

    /// <param name="send">sends what the gateway pushes on its own</param>
    public GatewayControlChannel(string siteName, GatewayOptions options, Func<JsonNode, Task> send)
    {
        _siteName = siteName;
        _options = options;
        _send = send;
    }

    public bool LoggedIn { get; private set; }

    public List<string> Methods { get; } = new();

    public List<string> UnreachableSites { get; private set; } = new();

    /// <summary>
    /// The client's answers to what this gateway asked.
    /// </summary>
    public List<JsonNode> Answers { get; } = new();

    public List<JsonNode> Handle(JsonNode message)
    {
        var method = message["method"]?.GetValue<string>();
        var id = message["id"]?.DeepClone();
        var output = new List<JsonNode>();
        lock (this)
        {
            if (method == null || method.StartsWith("$/"))
            {
                if (method == null && id != null)
                {
                    Answers.Add(message.DeepClone());
                }
                return output;
            }
            Methods.Add(method);
            var parameters = message["params"] as JsonObject ?? new JsonObject();
            var (error, text) = method switch
            {
                "login" => CheckTokens(parameters, true),
                "update-tokens" => LoggedIn ? CheckTokens(parameters, false) : (0, "No session"),
                "unreachable-sites" => ReadUnreachableSites(parameters),
                _ => (-32601, $"Method '{method}' not found")
            };
            if (id != null)
            {
                output.Add(error == null
                    ? new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = true }
                    : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = error, ["message"] = text } });
            }
            if (method == "login" && error == null && !_pushed)
            {
                _pushed = true;
                _ = PushAfterLoginAsync();
            }
        }
        return output;
    }

    private async Task PushAfterLoginAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(1));
        foreach (var method in _options.PushAfterLogin)
        {
            await _send(CreatePush(method));
        }
    }

    /// <summary>
    /// A gateway request or notice to the client, in the form the client's handlers read.
    /// </summary>
    public JsonNode CreatePush(string method)
    {
        var parameters = method switch
        {
            "display-message" => new JsonObject { ["message"] = $"Message from the gateway of {_siteName}", ["actionIdentifier"] = Guid.NewGuid().ToString() },
            "token-renewal-notification" => new JsonObject { ["id"] = _claimsTokenId, ["timeLeft"] = 0 },
            "session-removed" => new JsonObject { ["reason"] = "Session removed by the gateway" },
            "send-logs" => new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["hostname"] = _siteName },
            "app-update" => new JsonObject { ["apps"] = new JsonObject(_options.Apps.Select(app => KeyValuePair.Create(app.Key, (JsonNode?)new JsonObject { ["url"] = app.Value }))) },
            "gateway-config-relay" => new JsonObject { ["gateways"] = new JsonArray(_options.RelayedGateways.GetValueOrDefault(_siteName, []).Select(gateway => (JsonNode)new JsonObject
            {
                ["id"] = gateway.Name, ["address"] = gateway.Host, ["protocol"] = gateway.VpnProtocol.ToString().ToLower(), ["weight"] = gateway.Weight
            }).ToArray()) },
            "otp-authentication" or "password-authentication" or "reason" => Remedy(method),
            "remedy-actions-one-of" => new JsonObject
            {
                ["groupId"] = Guid.NewGuid().ToString(), ["displayName"] = $"Access to {_siteName}",
                ["actions"] = new JsonArray(Remedy("reason"), Remedy("password-authentication"))
            },
            _ => throw new ArgumentException($"Unknown push '{method}'")
        };
        var push = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters };
        lock (this)
        {
            // A removed session is gone: tokens are only taken again after a new login.
            LoggedIn &= method != "session-removed";
            if (method is not ("token-renewal-notification" or "session-removed" or "app-update" or "gateway-config-relay"))
            {
                push["id"] = $"gw-{++_pushId}";
            }
        }
        return push;
    }

    /// <summary>
    /// A remedy: the claim that the user's answer gives at the controller; a reason names no
    /// identity provider.
    /// </summary>
    private JsonObject Remedy(string type) => new()
    {
        ["type"] = type, ["message"] = $"The gateway of {_siteName} asks for {type}", ["actionIdentifier"] = Guid.NewGuid().ToString(),
        ["claimSuffix"] = $"{type}-{_siteName}", ["providerId"] = type == "reason" ? null : _options.RemedyProviderId, ["name"] = _siteName
    };

    private (int?, string?) CheckTokens(JsonObject parameters, bool login)
    {
        var claims = parameters["claimsToken"]?.GetValue<string>();
        var entitlement = parameters["entitlementToken"]?.GetValue<string>();
        var untrusted = parameters["untrustedClaimsToken"]?.GetValue<string>();
        if (login && (claims == null || entitlement == null))
        {
            return (2, "Tokens missing");
        }
        if (claims != null)
        {
            var state = _options.ReadToken(claims)?.State ?? TokenState.Invalid;
            if (state != TokenState.Valid)
            {
                return (ClaimsErrors[state], $"Claims token {state}");
            }
            _claimsTokenId = _options.ReadToken(claims)!.Id;
        }
        if (entitlement != null)
        {
            var state = _options.ReadToken(entitlement)?.State ?? TokenState.Invalid;
            if (state != TokenState.Valid)
            {
                return (EntitlementErrors[state], $"Entitlement token {state}");
            }
        }
        if (untrusted != null && _options.ReadToken(untrusted) is { State: not TokenState.Valid })
        {
            return (9, "Device claims not accepted");
        }
        LoggedIn = true;
        return (null, null);
    }

    private (int?, string?) ReadUnreachableSites(JsonObject parameters)
    {
        if (!LoggedIn)
        {
            return (0, "No session");
        }
        UnreachableSites = parameters["sites"]?.AsArray().Select(site => site!.GetValue<string>()).ToList() ?? new();
        return (null, null);
    }
}
