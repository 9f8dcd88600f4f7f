using Shared.Client.Spa;

namespace Shared.Client.Url.Contracts;

/// <summary>
/// What an enrollment URL carries besides the controller address.
/// </summary>
public class UrlConfigContract
{
    public string CaFingerprint { get; set; }
    public string NextCaFingerprint { get; set; }
    public string IdentityProviderName { get; set; }
    public string ProfileName { get; set; }
    public SpaConfig Spa { get; set; }
    public string Group { get; set; }
    public int Weight { get; set; }
}
