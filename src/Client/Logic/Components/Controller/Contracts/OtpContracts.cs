/*
 * Request and response shapes for one-time passwords and password entry. An OTP setup request is
 * answered with a seed description that can carry a secret, a barcode or an otpauth URL, a
 * challenge and a timeout. A code is sent with its claim suffix and provider, plus a state for
 * RADIUS. A password-entry request carries whichever proof the provider uses.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpInitializeRequestContract
{
    public string? UserPassword { get; set; }
    public string ProviderId { get; set; }
}

public class OtpInitializationResponseContract
{
    public string? Type { get; set; }
    public string? Secret { get; set; }
    public string? Barcode { get; set; }
    public string? OtpAuthUrl { get; set; }
    public string? InputType { get; set; }
    public string? ResponseMessage { get; set; }
    public string? State { get; set; }
    public int Timeout { get; set; }
    public bool SendPassword { get; set; }
    public string? Challenge { get; set; }
    public bool IsRegistrationFlow { get; set; }
}

public class OtpContract
{
    public string ClaimSuffix { get; set; }
    public string Otp { get; set; }
    public Guid ProviderId { get; set; }
}

public class RadiusOtpContract : OtpContract
{
    public string State { get; set; }
}

public class EnterPasswordContract
{
    public string ClaimSuffix { get; set; }
    public string? SamlResponse { get; set; }
    public string? IdToken { get; set; }
    /// <summary>
    /// For a certificate login this holds the signed timestamp and host, together with the
    /// certificate's PEM.
    /// </summary>
    public SignedData? SignedData { get; set; }
    public string? Password { get; set; }
    public string? ProviderId { get; set; }
}
