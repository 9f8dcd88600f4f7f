/*
 * JSON body that carries the tokens to a gateway. A property is left out when it is unset: Version
 * when it is 0, and each token string when it is null. Only the tokens that were given appear on
 * the wire.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Tokens.Contracts;

public class AuthTokenContract : IGatewayContract
{
    /// <summary>The API version of the site, sent to gateways only.</summary>
    [JsonPropertyName("version")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Version { get; set; }

    [JsonPropertyName("claimsToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClaimsToken { get; set; }

    [JsonPropertyName("untrustedClaimsToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UntrustedClaimsToken { get; set; }

    [JsonPropertyName("entitlementToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EntitlementToken { get; set; }
}
