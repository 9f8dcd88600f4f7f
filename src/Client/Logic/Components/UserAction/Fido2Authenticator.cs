using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Answers a FIDO2 challenge of the controller with the security key: a new credential in the
/// registration flow, an assertion otherwise. The answer is sent as the OTP.
/// </summary>
public static class Fido2Authenticator
{
    /// <summary>
    /// Null with pinRequired set when the key asks for a PIN that was not given.
    /// </summary>
    public static string Respond(FIDO2Otp seed, string relyingParty, string pin, out bool pinRequired)
    {
        var result = seed.IsRegistrationFlow
            ? Fido2Wrapper.shim_fido2_make_credential(relyingParty, seed.Challenge, pin, out var response)
            : Fido2Wrapper.shim_fido2_get_assertion(relyingParty, seed.Challenge, pin, out response);
        pinRequired = result == Fido2Wrapper.Fido2Result.PinRequired;
        if (result is Fido2Wrapper.Fido2Result.Ok or Fido2Wrapper.Fido2Result.PinRequired)
        {
            return response;
        }

        throw new ErrorMessageException(DisplayMessages.Fido2Failed);
    }
}
