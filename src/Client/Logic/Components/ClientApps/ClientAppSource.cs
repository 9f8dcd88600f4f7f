/*
 * Merges the application lists reported by several gateways into one view keyed by app key. Each
 * gateway's latest list replaces its earlier one, and both reads and writes lock the dictionary.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps
{
    /// <summary>
    /// The applications that the gateways publish, by gateway; raises OnAppsUpdated on each change.
    /// </summary>
    public class ClientAppSource
    {
        private readonly Dictionary<string, AppsContract> _appsByGateway = new();

        public event Action? OnAppsUpdated;

        public IReadOnlyDictionary<string, AppContract> Apps
        {
            get
            {
                lock (_appsByGateway)
                {
                    // When two gateways publish the same key, the entry met first during
                    // enumeration wins.
                    return _appsByGateway.Values.SelectMany(apps => apps.Apps).GroupBy(app => app.Key)
                        .ToDictionary(group => group.Key, group => group.First().Value);
                }
            }
        }

        public void Update(string gatewayName, AppsContract apps)
        {
            lock (_appsByGateway)
            {
                _appsByGateway[gatewayName] = apps;
            }
            // The event is raised outside the lock, so handlers can read Apps without waiting on
            // it.
            OnAppsUpdated?.Invoke();
        }
    }
}
