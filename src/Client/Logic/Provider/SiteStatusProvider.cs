/*
 * Keeps a session's site configuration and the site statuses under a lock on the instance.
 * UpdateSiteConfig stores a changed configuration and announces it. UpdateGateways rebuilds one
 * site with a relayed gateway list and records the gateways that left it; PopDisconnectedSites
 * hands these out once.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Holds the site configuration of a session and the status the VPN device reports for it.
    /// </summary>
    public class SiteStatusProvider : ISiteStatusProvider
    {
        /// <summary>
        /// Filled by UpdateGateways and emptied by PopDisconnectedSites.
        /// </summary>
        private readonly List<DisconnectedGateway> _disconnectedGateways = new();

        public event SiteConfigUpdatedDelegate? OnSiteConfigUpdated;

        public bool Suspended { get; set; }

        public SiteConfig? SiteConfig { get; private set; }

        public Sites Sites { get; set; } = new();

        /// <summary>
        /// Deploying needs a configuration and no suspension.
        /// </summary>
        public bool ArePrerequisitesFulfilled() => !Suspended && SiteConfig != null;

        /// <summary>
        /// A changed configuration is announced; null means there is nothing to deploy.
        /// </summary>
        public void UpdateSiteConfig(SiteConfig? siteConfig)
        {
            lock (this)
            {
                // An equal configuration changes nothing and raises no event.
                if (Equals(siteConfig, SiteConfig))
                {
                    return;
                }
                SiteConfig = siteConfig;
            }
            // A null configuration is stored but not announced.
            if (siteConfig != null)
            {
                OnSiteConfigUpdated?.Invoke(siteConfig);
            }
        }

        public void UpdateGateways(string siteId, List<Gateway> gateways)
        {
            lock (this)
            {
                // The site is looked up by name.
                var site = SiteConfig?.Sites.FirstOrDefault(s => s.Name == siteId);
                if (site == null)
                {
                    Log.Warn($"Gateways relayed for unknown site '{siteId}'.");
                    return;
                }
                // Gateways of the site that are missing from the relayed list are recorded. For
                // example, if the site had A and B and the relay has A and C, B is added.
                _disconnectedGateways.AddRange(site.Gateways.Where(gateway => !gateways.Exists(g => g.Id == gateway.Id))
                    .Select(gateway => new DisconnectedGateway(siteId, gateway.Id)));
                var updated = new Site(site.Name, site.AllocatedIpv4, site.AllocatedIpv6, gateways, site.ConnectionBrokers,
                    site.EntitlementBasedRouting, site.Routes, site.ExcludedRoutes, site.SpaConfigWithMode);
                // The lock is re-entrant, so this nested call works; the event then fires while
                // the lock is held.
                UpdateSiteConfig(new SiteConfig(SiteConfig.Sites.Select(s => s == site ? updated : s).ToList()));
            }
        }

        public List<DisconnectedGateway> PopDisconnectedSites()
        {
            lock (this)
            {
                var popped = _disconnectedGateways.ToList();
                _disconnectedGateways.Clear();
                return popped;
            }
        }

        public void SetAllSitesDisconnected()
        {
            lock (this)
            {
                var sites = new Sites();
                // Takes the union of configured site names and those already reported, so every
                // known site ends up Disconnected.
                foreach (var name in (SiteConfig?.Sites.Select(site => site.Name) ?? []).Union(Sites.Statuses.Keys))
                {
                    sites.Statuses[name] = new SiteStatus { Status = SiteStatus.Disconnected };
                }
                Sites = sites;
            }
        }
    }
}
