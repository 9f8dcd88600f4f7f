using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void SiteConfigUpdatedDelegate(SiteConfig siteConfig);

    /// <summary>
    /// The sites to deploy and their status. Users lock on the provider to change statuses as one step.
    /// </summary>
    public interface ISiteStatusProvider
    {
        event SiteConfigUpdatedDelegate OnSiteConfigUpdated;

        bool Suspended { get; }

        SiteConfig? SiteConfig { get; }

        Sites Sites { get; set; }

        /// <summary>
        /// True when there is something to deploy and the session is not suspended.
        /// </summary>
        bool ArePrerequisitesFulfilled();

        /// <summary>
        /// The gateways to drop since the last call.
        /// </summary>
        List<DisconnectedGateway> PopDisconnectedSites();

        void SetAllSitesDisconnected();

        /// <summary>
        /// Replaces the gateways of a site; gateways left out are to be dropped.
        /// </summary>
        void UpdateGateways(string siteId, List<Gateway> gateways);
    }
}
