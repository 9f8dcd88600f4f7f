/*
 * Serves the gateway's incoming calls for one gateway connection. Each instance is bound at
 * construction to one site id, one gateway name and the owning gateway logic, and each handler
 * forwards directly to a shared collaborator. User prompts go to the remedy consumer as tasks.
 * Token renewals and revocations both pass an id and remaining time to the token provider, and a
 * removed session makes the owner reconnect. Gateway lists are filed under this site id, while app
 * lists and log requests carry this gateway's name.
 */
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel {
    /// <summary>
    /// Hands what a gateway asks to the parts of the session: prompts to the user, token notices
    /// to the token provider, gateway lists to the sites, apps to the app source.
    /// </summary>
    public class ControlChannelRemedyReceiver : IControlChannelRemedyEvents {
        private readonly string _siteId;
        private readonly string _gatewayName;
        private readonly IGatewayLogic _owner;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly ClientAppSource _clientAppSource;
        private readonly LogPackageHandler _logPackageHandler;

        public ControlChannelRemedyReceiver(string siteId, string gatewayName, IGatewayLogic owner, IRemedyConsumer remedyConsumer,
            ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler) {
            _siteId = siteId;
            _gatewayName = gatewayName;
            _owner = owner;
            _remedyConsumer = remedyConsumer;
            _siteStatusProvider = siteStatusProvider;
            _tokenProvider = tokenProvider;
            _clientAppSource = clientAppSource;
            _logPackageHandler = logPackageHandler;
        }

        /// <summary>
        /// The site id used is the one fixed at construction, not one taken from the relay.
        /// </summary>
        public void HandleGatewayConfigRelay(GatewayConfigRelay relay) => _siteStatusProvider.UpdateGateways(_siteId, relay.Gateways);

        /// <summary>
        /// The prompt handlers return the consumer's task without awaiting it, so any failure
        /// surfaces to whoever awaits this call.
        /// </summary>
        public Task HandleDisplayMessageAsync(RemedyDisplayMessage message) => _remedyConsumer.ConsumeDisplayMessageAsync(message);

        public Task HandleOtpAsync(RemedyOtp otp) => _remedyConsumer.ConsumeOtpAsync(otp);

        public Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword) => _remedyConsumer.ConsumeEnterPasswordAsync(enterPassword);

        public Task HandleReasonAsync(RemedyReason reason) => _remedyConsumer.ConsumeReasonAsync(reason);

        public void HandleTokenRenewal(TokenRenewal tokenRenewal) => _tokenProvider.UpdateTokenId(tokenRenewal.Id, tokenRenewal.TimeLeft);

        /// <summary>
        /// Handled like a renewal apart from the warning log: the provider receives the same id and
        /// time left.
        /// </summary>
        public void HandleTokenRevocation(TokenRevocation tokenRevocation) {
            Log.Warn($"{_gatewayName}: token '{tokenRevocation.Id}' revoked: {tokenRevocation.Reason}.");
            _tokenProvider.UpdateTokenId(tokenRevocation.Id, tokenRevocation.TimeLeft);
        }

        /// <summary>
        /// The gateway no longer knows the session, so the next pass logs in again.
        /// </summary>
        public void HandleSessionRemoved(SessionRemoved sessionRemoved) {
            Log.Info($"{_gatewayName}: session removed: {sessionRemoved.Reason}.");
            // Only the owner is told. The receiver keeps no session state of its own to reset.
            _owner.ForceReconnect();
        }

        /// <summary>
        /// The gateway name is the key in the app source, so this gateway's next update replaces
        /// its previous list.
        /// </summary>
        public void HandleAppUpdate(AppsContract apps) => _clientAppSource.Update(_gatewayName, apps);

        public void HandleSendLogs(string id, string hostname) {
            Log.Info($"{_gatewayName}: sending logs '{id}' for '{hostname}'.");
            // The log line is written before the handler runs, so a request is logged even if
            // sending fails.
            _logPackageHandler.SendLogs(id, hostname);
        }
    }
}
