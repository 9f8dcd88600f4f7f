/*
 * Builds GatewayLogic instances for a gateway of an entitled site. Both methods look up the
 * entitlement token whose SiteInfo.Name equals the given siteId in the token provider's current
 * authorization data. CreateGatewayLogic then finds the named gateway and wires a
 * ControlChannelFactory, two retry timers and the stored dependencies into a new GatewayLogic,
 * while GetNumberOfGateways counts the site's gateways.
 */
namespace Shared.Client.Logic.Components.Gateway.Factory;

using Base.Types;

using Client.Tokens;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

public class GatewayLogicFactory : IGatewayLogicFactory {
    private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly LogPackageHandler _logPackageHandler;

    public GatewayLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory, ITokenProvider tokenProvider,
        IDeviceClaimsTokenConsumer deviceTokenConsumer, ISiteStatusProvider siteStatusProvider,
        IRemedyConsumer remedyConsumer, LogPackageHandler logPackageHandler) {
        _vpnCommunicationFactory = vpnCommunicationFactory;
        _tokenProvider = tokenProvider;
        _deviceTokenConsumer = deviceTokenConsumer;
        _siteStatusProvider = siteStatusProvider;
        _remedyConsumer = remedyConsumer;
        _logPackageHandler = logPackageHandler;
    }

    /// <summary>
    /// Returns null when there is no authorization data, no token for siteId or no gateway named
    /// gatewayName; Find takes the first match in each list.
    /// </summary>
    public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource) {
        var entitlementToken = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
        var gateway = entitlementToken?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);
        if (gateway == null) {
            return null;
        }
        
        // entitlementToken is non-null here because the gateway was found through it, and the
        // factory is given that site's ApiVersion.
        var factory = new ControlChannelFactory(entitlementToken!.SiteInfo.ApiVersion, 
            siteId, gatewayName, debugName, _vpnCommunicationFactory, _remedyConsumer, _siteStatusProvider, _tokenProvider, clientAppSource, _logPackageHandler);
        // Each GatewayLogic gets its own pair of increasing timers, both starting Inactive, with
        // arguments 1, 30 for reconnects and 3, 10 for an unreachable site.
        var reconnectTimer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);
        var unreachableSiteTimer = new RetryTimerIncreasing(3, 10, RetryTimer.Behavior.Inactive);

        Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));
        return new GatewayLogic(siteId, gatewayName, debugName, factory, _tokenProvider, _deviceTokenConsumer, reconnectTimer, unreachableSiteTimer);

    }

    public int GetNumberOfGateways(string siteId) {
        var entitlementToken = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
        // Yields 0 when there is no authorization data or no token for the site.
        return entitlementToken?.SiteInfo.Gateways.Count ?? 0;
    }
}
