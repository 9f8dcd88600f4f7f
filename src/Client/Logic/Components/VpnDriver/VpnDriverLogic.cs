/*
 * Drives one VPN driver from a polled Process loop and tracks the state the driver reports through
 * events. Process does work only once the reconnect retry timer has expired. It connects when
 * prerequisites allow, pushes the log level after a connect or a level change, closes or
 * synchronizes the site config depending on prerequisites, applies the newest queued site statuses
 * and forwards disconnected gateways. Driver events are ignored while the site status provider is
 * suspended; otherwise they update the queued sites, connection flag and addresses and are
 * re-raised as OnVpnStatusUpdated or OnNetworkIdleStatus. The provider instance also serves as the
 * lock for the queued sites.
 */
using System;
using System.IO;
using Shared.Base.Extensions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Enum;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverLogic
    {
        public delegate void VpnDriverSettingsChangedDelegate(bool connected, string? ipV4, string? ipV6);

        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

        public event VpnDriverSettingsChangedDelegate? OnVpnStatusUpdated;
        public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

        /// <summary>
        /// Working is set at the start of every Process call and on site config updates. Idle is
        /// set only after a successful pass while the driver is in sync.
        /// </summary>
        public LogicStatus Status { get; private set; }

        /// <summary>
        /// Driven only by connection-changed events; while it is false, site status updates are
        /// dropped.
        /// </summary>
        private bool _connected;
        private string? _ipV4;
        private string? _ipV6;
        private readonly IVpnDriver _vpnDriver;
        private readonly RetryTimer _vpnDriverReconnectRetryTimer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly string _debugName;
        /// <summary>
        /// Set on connect and on any log level change, and cleared only after SetLogLevel returns,
        /// so a failed attempt is repeated on the next pass.
        /// </summary>
        private bool _trySetLogLevel;
        /// <summary>
        /// True after a pass with prerequisites fulfilled. It makes the driver close once when
        /// prerequisites lapse, instead of on every later pass.
        /// </summary>
        private bool _canUnDeploy;

        /// <summary>
        /// The newest driver-reported sites not yet applied to the provider; a newer update
        /// replaces an older one.
        /// </summary>
        private Sites.Types.Sites? _updatedSites;

        public VpnDriverLogic(IVpnDriver vpnDriver, RetryTimer reconnectRetryTimer, ISiteStatusProvider siteStatusProvider, ICertificateProvider certificateProvider)
        {
            Status = LogicStatus.Working;
            _debugName = vpnDriver.DriverName;
            _vpnDriver = vpnDriver;
            _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
            // The timer shall not be running when a new VPN driver object is born because from that point in time we
            // need to apply the retry behavior that gets enforced after a connection error. The timer will be
            // restarted later from the Process() method where it will run with the normal retry behavior.
            _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;
            _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        /// <summary>
        /// Handlers are detached before closing, so events raised during Close are not handled
        /// here.
        /// </summary>
        public void Dispose()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged -= HandleLogLevelChanged;
            Log.Info(_debugName.CreateCallerLog("Closing connection."));
            _vpnDriver.Close();
        }

        /// <summary>
        /// The timer is restarted with Normal behavior before any work. If an IO or RPC error
        /// escapes, the next attempt therefore waits a normal retry interval; on success the
        /// behavior becomes Inactive. FormatException and NotImplementedException are rethrown as
        /// ApiVersionIncompatibleException, and every other exception propagates unchanged.
        /// </summary>
        public void Process(Time currentTime)
        {
            Status = LogicStatus.Working;

            if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                _vpnDriverReconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                // ProcessInternal returns true on every path that does not throw, so this branch
                // runs whenever no exception occurs.
                if (ProcessInternal())
                {
                    _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
                    if (!_vpnDriver.OutOfSync)
                    {
                        Status = LogicStatus.Idle;
                    }
                }
            }
            catch (System.IO.IOException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{e.Message}'."));
            }
            catch (RpcException e)
            {
                Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{e.RpcError}'."));
            }
            catch (FormatException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (System.NotImplementedException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
        }

        public void LogExtraInfo()
        {
            _vpnDriver.LogExtraInfo();
        }

        private bool ProcessInternal()
        {
            if (!_vpnDriver.Connected)
            {
                if (!_siteStatusProvider.ArePrerequisitesFulfilled())
                {
                    // With no connection and unfulfilled prerequisites, the pass ends here and
                    // site updates and disconnected gateways stay pending.
                    return true;
                }

                Log.Info(_debugName.CreateCallerLog("Connecting."));
                _vpnDriver.Connect();
                // A fresh driver connection always gets the current log level pushed, even if it
                // has not changed.
                _trySetLogLevel = true;
            }

            if (_trySetLogLevel)
            {
                Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
                _vpnDriver.SetLogLevel(Log.Level);
                _trySetLogLevel = false;
            }

            // Example: a connected driver whose session loses its prerequisites is closed on the
            // first such pass. _canUnDeploy is then false, so later passes skip Close until a pass
            // with fulfilled prerequisites sets it true again.
            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                if (_canUnDeploy)
                {
                    Log.Info(_debugName.CreateCallerLog("Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                    _vpnDriver.Close();
                    // We cannot call undeploy until we re-connect (after prerequisities are fulfilled).
                    _canUnDeploy = false;
                }
            }
            else
            {
                _canUnDeploy = true;

                // For example after a config update.
                if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
                {
                    _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
                }
            }

            // Same lock as the event handlers, so an update cannot be replaced or cleared between
            // the null check and applying it.
            lock (_siteStatusProvider)
            {
                if (_updatedSites != null)
                {
                    Log.Debug(_debugName.CreateCallerLog($"Applying site updates from the driver."));
                    _siteStatusProvider.Sites = _updatedSites;
                    _updatedSites = null;
                }
            }

            var disconnectedGateways = _siteStatusProvider.PopDisconnectedSites();
            if (disconnectedGateways.Count > 0)
            {
                // Disconnected gateways are popped on every pass and passed to the driver only
                // when the list is non-empty.
                _vpnDriver.GatewayDisconnected(disconnectedGateways);
            }

            return true;
        }

        private void HandleError(VpnErrorCode code, string message)
        {
            if (_siteStatusProvider.Suspended)
            {
                // The currently used driver is of no importance in this session and so we ignore driver errors.
                Log.Debug("Ignoring driver error because this session is suspended");
                return;
            }
            Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));
            // A renewal is requested only for a bad-client-certificate code, and never when a
            // NextCaCert update is already pending, so that request is not replaced by VpnCert.
            if (code.IsBadClientCertificate() && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
            {
                Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }

        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            if (_siteStatusProvider.Suspended)
            {
                // The currently used driver is of no importance in this session and so we ignore network status updates.
                Log.Debug("Ignoring idle timeout update because this session is suspended");
                return;
            }
            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
        {
            if (_siteStatusProvider.Suspended)
            {
                // The currently used driver is of no importance in this session and so we ignore site status updates.
                Log.Debug("Ignoring site update because this session is suspended");
                return;
            }

            if (!_connected)
            {
                // It simply wasn't easy to prevent drivers from sending SiteStatusChanged messages
                // shortly after they are asked to disconnect. A sensible approach is to simply
                // drop all incoming updates.
                Log.Debug("Ignoring site update because driver disconnect is ongoing");
                return;
            }

            var siteStates = string.Join(";", sites.Statuses);
            Log.Debug(_debugName.CreateCallerLog($"Statuses: '{siteStates}'"));

            // The following is single threaded so this check may seem redundant but no,
            // Process method could take action and set this variable to null.
            lock (_siteStatusProvider)
            {
                // The queued update is replaced whether or not Process has applied it yet; only
                // the newest one survives.
                if (_updatedSites != null)
                {
                    Log.Debug("Got new sites updated. Ignoring queued.");
                }

                _updatedSites = sites;
            }

            // The addresses are stored outside the lock and reported together with the current
            // connection flag, which is true at this point.
            _ipV4 = ip4;
            _ipV6 = ip6;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site config update because this session is suspended");
                return;
            }
            Status = LogicStatus.Working;
        }

        private void VpnDriverOnConnectionChanged(bool connected)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver connection update because this session is suspended");
                return;
            }
            if (!connected)
            {
                // Ignore any pending update.
                lock (_siteStatusProvider)
                {
                    _updatedSites = null;
                    _siteStatusProvider.SetAllSitesDisconnected();
                }
            }
            _connected = connected;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleLogLevelChanged(LogLevel logLevel)
        {
            // Only a flag is set here; the driver receives the level on the next Process pass that
            // gets past the timer.
            _trySetLogLevel = true;
        }
    }
}
