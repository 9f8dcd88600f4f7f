using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

public class Credentials
{
    public string? Username { get; set; }
    public string? Password { get; set; }
}

/// <summary>
/// Username and password login. The password stays after login: OTP remedies may send it again.
/// </summary>
public class CredentialProvider : IdentityProvider
{
    public Credentials Credentials { get; } = new();

    public CredentialProvider(Guid id, string name) : base(id, name)
    {
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.Username = Credentials.Username;
        contract.Password = Credentials.Password;
        return contract;
    }
}
