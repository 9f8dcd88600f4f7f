using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// What a gateway asks of the client over its control channel.
    /// </summary>
    public interface IControlChannelRemedyEvents
    {
        void HandleGatewayConfigRelay(GatewayConfigRelay relay);

        Task HandleDisplayMessageAsync(RemedyDisplayMessage message);

        Task HandleOtpAsync(RemedyOtp otp);

        Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);

        Task HandleReasonAsync(RemedyReason reason);

        void HandleTokenRenewal(TokenRenewal tokenRenewal);

        void HandleTokenRevocation(TokenRevocation tokenRevocation);

        void HandleSessionRemoved(SessionRemoved sessionRemoved);

        void HandleAppUpdate(AppsContract apps);

        /// <summary>
        /// Throws NotImplementedException where logs cannot be collected.
        /// </summary>
        void HandleSendLogs(string id, string hostname);
    }
}
