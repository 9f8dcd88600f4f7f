/*
 * Contracts for per-gateway session logic, which is driven by periodic Process calls. A factory
 * builds the logic for each gateway of a site and counts that site's gateways.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    /// <summary>
    /// The control session with one gateway of a site.
    /// </summary>
    public interface IGatewayLogic : IDisposable
    {
        bool IsConnected { get; }

        void ForceReconnect();

        void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames);

        void Process(Time currentTime);
    }

    public interface IGatewayLogicFactory
    {
        /// <summary>
        /// The result is nullable, so the factory may build nothing for the named gateway.
        /// </summary>
        IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource);

        int GetNumberOfGateways(string siteId);
    }
}
