/*
 * Builds the JSON-RPC client for one gateway. Each CreateControlChannelClient call first disposes
 * the previous message link and opens a new one for the site. It wraps the link in a
 * TextMessageHandler with System.Text.Json formatting and registers a receiver-backed service for
 * calls that come from the gateway. It then starts listening and returns a client carrying the API
 * version and debug name. Only the latest link is held, and CleanUp closes it.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    /// <summary>
    /// Opens the JSON-RPC control session with a gateway over the site's message link, with the
    /// gateway's own calls served by a receiver that hands them to the session's parts.
    /// </summary>
    public class ControlChannelFactory : IControlChannelFactory
    {
        private readonly int _apiVersion;
        private readonly string _siteId;
        private readonly string _gatewayName;
        private readonly string _debugName;
        private readonly ITextMessageCommunicationFactory _communicationFactory;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly ClientAppSource _clientAppSource;
        private readonly LogPackageHandler _logPackageHandler;
        /// <summary>
        /// The link behind the most recent client. It is null before the first call and after
        /// CleanUp.
        /// </summary>
        private ITextMessageCommunication? _communication;

        public ControlChannelFactory(int apiVersion, string siteId, string gatewayName, string debugName,
            ITextMessageCommunicationFactory communicationFactory, IRemedyConsumer remedyConsumer, ISiteStatusProvider siteStatusProvider,
            ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
        {
            _apiVersion = apiVersion;
            _siteId = siteId;
            _gatewayName = gatewayName;
            _debugName = debugName;
            _communicationFactory = communicationFactory;
            _remedyConsumer = remedyConsumer;
            _siteStatusProvider = siteStatusProvider;
            _tokenProvider = tokenProvider;
            _clientAppSource = clientAppSource;
            _logPackageHandler = logPackageHandler;
        }

        public IControlChannelClient CreateControlChannelClient(IGatewayLogic owner)
        {
            // The old link is closed before a new one opens, so at most one link from this factory
            // is open at a time.
            CleanUp();
            _communication = _communicationFactory.Create(_siteId);
            var rpc = new JsonRpc(new TextMessageHandler(_communication, new SystemTextJsonFormatter()));
            // A new receiver is made per client, so each one reports session removal to the owner
            // passed in this call.
            var receiver = new ControlChannelRemedyReceiver(_siteId, _gatewayName, owner, _remedyConsumer, _siteStatusProvider,
                _tokenProvider, _clientAppSource, _logPackageHandler);
            // The local target must be added before StartListening, because StreamJsonRpc rejects
            // new targets once listening has begun.
            rpc.AddLocalRpcTarget(new ControlChannelClientRpcService(receiver));
            rpc.StartListening();
            return new ControlChannelClient(rpc, _apiVersion, _debugName);
        }

        public void CleanUp()
        {
            _communication?.Dispose();
            _communication = null;
        }
    }
}
