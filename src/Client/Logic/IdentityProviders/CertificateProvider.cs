using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Login with a user certificate: SignedData holds the challenge signed with it until it is used.
/// </summary>
public class CertificateProvider : IdentityProvider
{
    public SignedData? SignedData { get; set; }

    /// <summary>The certificate last used to sign in; its cached PIN is dropped when pin caching is turned off.</summary>
    public SecureCertificate? SecureCertificate { get; set; }

    public CertificateProvider(Guid id, string name) : base(id, name)
    {
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SignedData = SignedData;
        return contract;
    }

    public override void DiscardToken()
    {
        SignedData = null;
    }
}
