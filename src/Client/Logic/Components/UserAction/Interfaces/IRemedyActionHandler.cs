using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Answers a remedy (an extra claim that an entitlement asks for) at the controller.
/// </summary>
public interface IRemedyActionHandler
{
    bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed? otpSeed);
    Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);
    bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage? errorMessage);
}
