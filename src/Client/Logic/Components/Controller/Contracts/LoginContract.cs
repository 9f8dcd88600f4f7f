using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Body of the authentication calls; each identity provider fills the fields of its kind.
/// </summary>
public class LoginContract
{
    public string ProviderName { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? SamlResponse { get; set; }
    public string? IdToken { get; set; }
    public string? RefreshToken { get; set; }
    public SignedData? SignedData { get; set; }
    public DeviceInfo? Device { get; set; }
    public string? OnBoardingCookie { get; set; }
    public OnBoardingOtp? Otp { get; set; }
}

public class OnBoardingOtp
{
    public string Otp { get; set; }
    public string? State { get; set; }
}

/// <summary>
/// A challenge signed with the user's certificate.
/// </summary>
public class SignedData
{
    public string Data { get; set; }
    public string Signature { get; set; }
    public string Certificate { get; set; }
}
