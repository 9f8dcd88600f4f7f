/*
 * Immutable seed types, one per kind of second factor, which the OTP prompt is filled from and the
 * answer is validated against. The remedy logic picks fields by type test: RadiusChallenge gives
 * State, PushOtp gives SendPassword and marks a push, FIDO2Otp marks FIDO2, and any
 * OtpSeedWithTimeout gives Timeout, which is 0 for every other seed.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// What the controller hands out to start a second factor: a secret to enrol, a RADIUS
/// challenge, a push, a FIDO2 challenge, or nothing beyond the kind of input it expects.
/// </summary>
public interface IOtpSeed
{
    string? InputType { get; }
}

/// <summary>
/// Common base for seeds that carry a timeout; the value is copied as is into the validation
/// request.
/// </summary>
public abstract class OtpSeedWithTimeout : IOtpSeed
{
    public int Timeout { get; }
    public string? InputType { get; }

    protected OtpSeedWithTimeout(int timeout, string? inputType)
    {
        Timeout = timeout;
        InputType = inputType;
    }
}

public class SecretOtp : IOtpSeed
{
    public string? Secret { get; }
    public string? Barcode { get; }
    public string? OtpAuthUrl { get; }
    public string? InputType { get; }

    public SecretOtp(string? secret, string? barcode, string? otpAuthUrl, string? inputType)
    {
        Secret = secret;
        Barcode = barcode;
        OtpAuthUrl = otpAuthUrl;
        InputType = inputType;
    }
}

public class RadiusChallenge : OtpSeedWithTimeout
{
    public string? Message { get; }
    /// <summary>
    /// Sent back as the request's State when the answer is validated, so the challenge and its
    /// answer stay paired.
    /// </summary>
    public string? State { get; }

    public RadiusChallenge(string? message, string? state, int timeout, string? inputType) : base(timeout, inputType)
    {
        Message = message;
        State = state;
    }
}

public class PushOtp : OtpSeedWithTimeout
{
    public bool SendPassword { get; }

    /// <summary>
    /// A push never has an input kind, so InputType is always null here.
    /// </summary>
    public PushOtp(bool sendPassword, int timeout) : base(timeout, null)
    {
        SendPassword = sendPassword;
    }
}

public class FIDO2Otp : IOtpSeed
{
    public string? Challenge { get; }
    public bool IsRegistrationFlow { get; }
    /// <summary>
    /// Always null, like a push: this seed has no typed input kind.
    /// </summary>
    public string? InputType => null;

    public FIDO2Otp(string? challenge, bool isRegistrationFlow)
    {
        Challenge = challenge;
        IsRegistrationFlow = isRegistrationFlow;
    }
}

public class NoSeed : IOtpSeed
{
    public string? InputType { get; }

    public NoSeed(string? inputType)
    {
        InputType = inputType;
    }
}
