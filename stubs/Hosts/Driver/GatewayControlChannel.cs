// Stand-in for a gateway's control channel: the JSON-RPC session that a gateway keeps with each
// client (login, update-tokens, unreachable-sites, and the prompts, notices and apps a gateway pushes).
// The VPN driver stand-in carries it; the proxy-mode gateway endpoint can carry it too.
using System.Text.Json.Nodes;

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
    /// What the gateway pushes after the first login of a session: "display-message",
    /// "token-renewal-notification", "session-removed", "send-logs", "app-update".
    /// </summary>
    public List<string> PushAfterLogin { get; set; } = new();

    /// <summary>
    /// The apps that "app-update" publishes: id and launch URL.
    /// </summary>
    public Dictionary<string, string> Apps { get; set; } = new();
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
    private string? _claimsTokenId;
    private bool _pushed;
    private int _pushId;

    public GatewayControlChannel(string siteName, GatewayOptions options)
    {
        _siteName = siteName;
        _options = options;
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
                output.AddRange(_options.PushAfterLogin.Select(CreatePush));
            }
        }
        return output;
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
            _ => throw new ArgumentException($"Unknown push '{method}'")
        };
        // A removed session is gone: tokens are only taken again after a new login.
        LoggedIn &= method != "session-removed";
        var push = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters };
        if (method is "display-message" or "send-logs")
        {
            push["id"] = $"gw-{++_pushId}";
        }
        return push;
    }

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
