using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Puts a gateway's prompts before the user; each task ends when the user has answered.
    /// </summary>
    public interface IRemedyConsumer
    {
        Task ConsumeDisplayMessageAsync(RemedyDisplayMessage displayMessage);

        Task ConsumeOtpAsync(RemedyOtp otp);

        Task ConsumeEnterPasswordAsync(RemedyEnterPassword enterPassword);

        Task ConsumeReasonAsync(RemedyReason reason);
    }
}
