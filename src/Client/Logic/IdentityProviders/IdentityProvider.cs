using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// An identity provider of the controller; each kind builds the authentication body from what
/// the user gave it.
/// </summary>
public abstract class IdentityProvider
{
    public Guid Id { get; }
    public string Name { get; }
    public string? Username { get; set; }

    /// <summary>True when a new login needs the user (a browser sign-in or a password prompt).</summary>
    public virtual bool RequireUiAction => true;

    protected IdentityProvider(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    public virtual LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        return new LoginContract { ProviderName = Name, Username = Username, Device = deviceInfo };
    }

    public virtual void DiscardToken()
    {
    }

    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
    {
        return contract.Type?.ToLowerInvariant() switch
        {
            "credentials" or "ldap" or "radius" or "local" => new CredentialProvider(contract.Id, contract.Name),
            "saml" => new SamlProvider(contract.Id, contract.Name) { RedirectUrl = contract.RedirectUrl },
            "oidc" => new OidcProvider(contract.Id, contract.Name, contract),
            "certificate" => new CertificateProvider(contract.Id, contract.Name),
            _ => throw new ArgumentException($"Identity provider type '{contract.Type}' is not supported.")
        };
    }

    public override string ToString() => $"{GetType().Name} '{Name}'";
}
