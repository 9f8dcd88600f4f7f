using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Login with a user certificate: SignedData holds the challenge signed with it until it is used.
/// </summary>
public class CertificateProvider : IdentityProvider
{
    public SignedData? SignedData { get; set; }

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
