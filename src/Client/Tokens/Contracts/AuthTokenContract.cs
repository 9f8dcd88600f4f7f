using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

public class AuthTokenContract
{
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
