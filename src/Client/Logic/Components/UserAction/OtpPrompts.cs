using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.UserAction;

public static class OtpPrompts
{
    public static void Fill(this IOtpPrompt prompt, IOtpSeed seed)
    {
        prompt.InputType = seed?.InputType;
        prompt.Push = seed is PushOtp;
        prompt.FIDO2 = seed is FIDO2Otp;
        if (seed is SecretOtp secret)
        {
            prompt.Secret = secret.Secret;
            prompt.Barcode = secret.Barcode;
            prompt.OtpAuthUrl = secret.OtpAuthUrl;
        }
    }

    /// <summary>
    /// The OTP to send for the seed: the typed code, "push", or the security key's answer for the
    /// relying party. Null when the security key asks for a PIN first (FIDO2PinRequired is set).
    /// </summary>
    public static string Answer(this IOtpPrompt prompt, IOtpSeed seed, string relyingParty)
    {
        switch (seed)
        {
            case PushOtp:
                prompt.WaitingPush = true;
                return "push";
            case FIDO2Otp fido2Otp:
                var answer = Fido2Authenticator.Respond(fido2Otp, relyingParty, prompt.Fido2Pin, out var pinRequired);
                prompt.FIDO2PinRequired = pinRequired;
                return answer;
            default:
                return prompt.Otp;
        }
    }
}
