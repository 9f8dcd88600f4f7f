namespace Shared.Client.Tokens;

/// <summary>
/// Claims the device collects about itself; sent untrusted beside the claims token.
/// </summary>
public class DeviceClaimsToken
{
    public Dictionary<string, object?> Claims { get; } = new();

    public override string ToString() => string.Join(", ", Claims.Select(claim => $"{claim.Key}={claim.Value}"));
}
