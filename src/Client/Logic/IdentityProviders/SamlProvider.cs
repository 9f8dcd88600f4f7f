using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in through a SAML identity provider; Token holds the SAML response until it is used.
/// </summary>
public class SamlProvider : IdentityProvider
{
    public string? Token { get; set; }
    public string? RedirectUrl { get; set; }

    public SamlProvider(Guid id, string name) : base(id, name)
    {
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SamlResponse = Token;
        return contract;
    }

    public override void DiscardToken()
    {
        Token = null;
    }
}
