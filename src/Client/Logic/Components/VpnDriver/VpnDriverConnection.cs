/*
 * Adapts the driver communication to the client's VPN-device interfaces: calls pass straight
 * through, and the site, error and control-channel events bind directly to the communication's own
 * events. It remembers the last deployed SiteConfig, so SynchronizeSiteConfig sends nothing when
 * the same configuration comes again, and forgets it on every connect or disconnect, so the next
 * synchronization deploys afresh. Only real changes of link state reach OnConnectionChanged, and a
 * refused log level comes out as IOException.
 */
using System.IO;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The external VPN driver as a VPN device: deploys a site configuration only when it changed,
    /// and carries the sites' control channels over the same link.
    /// </summary>
    public class VpnDriverConnection : IVpnDriver, IVpnDriverControlChannelCommunication
    {
        private readonly VpnDriverCommunication _communication;
        /// <summary>
        /// Null means nothing is known to be deployed, so the next synchronization always deploys.
        /// </summary>
        private SiteConfig? _deployedConfig;

        public VpnDriverConnection(string driverName, ITextCommunicationFactory textCommunicationFactory)
        {
            DriverName = driverName;
            _communication = new VpnDriverCommunication(textCommunicationFactory);
            _communication.OnStatusChanged += HandleStatusChanged;
            // Idle reports are re-raised on OnNetworkIdleStatus and dropped when no one
            // subscribes.
            _communication.OnNetworkIdleStatusReceived += secondsIdle => OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        public string DriverName { get; }

        public bool Connected { get; private set; }

        public bool OutOfSync { get; private set; }

        public event SiteStatusChangedDelegate OnSiteStatusChanged
        {
            // Subscribers are attached to the communication itself, so they are called directly
            // when it raises the event.
            add => _communication.OnSiteStatusChanged += value;
            remove => _communication.OnSiteStatusChanged -= value;
        }

        public event ErrorDelegate OnError
        {
            add => _communication.OnError += value;
            remove => _communication.OnError -= value;
        }

        public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived
        {
            add => _communication.OnSendToMessageReceived += value;
            remove => _communication.OnSendToMessageReceived -= value;
        }

        public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived
        {
            add => _communication.OnSendToErrorReceived += value;
            remove => _communication.OnSendToErrorReceived -= value;
        }

        public event ConnectionChangedDelegate? OnConnectionChanged;
        public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

        public void Connect() => _communication.Connect();

        public void Close() => _communication.Close();

        public void LogExtraInfo() => _communication.LogExtraInfo();

        /// <summary>
        /// A refused level is thrown as IOException, so that the caller tries again on its next pass.
        /// </summary>
        public void SetLogLevel(LogLevel logLevel)
        {
            try
            {
                _communication.SetLogLevel(logLevel);
            }
            catch (OperationFailedException e)
            {
                // The original exception stays as the inner exception.
                throw new IOException(e.Message, e);
            }
        }

        /// <summary>
        /// Deploys the configuration when it differs from the one deployed; a configuration without
        /// sites undeploys. OutOfSync holds until the driver has taken it.
        /// </summary>
        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            // An equal configuration is skipped; after a reconnect _deployedConfig is null, so the
            // first call always deploys.
            if (siteConfig.Equals(_deployedConfig))
            {
                return;
            }
            // If Deploy or UnDeploy throws, OutOfSync stays true and _deployedConfig keeps the old
            // value, so the next call tries again.
            OutOfSync = true;
            // Zero sites: the driver is told to undeploy rather than given an empty configuration.
            if (siteConfig.Sites.Count == 0)
            {
                _communication.UnDeploy();
            }
            else
            {
                _communication.Deploy(siteConfig);
            }
            _deployedConfig = siteConfig;
            OutOfSync = false;
        }

        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways)
        {
            foreach (var gateway in disconnectedGateways)
            {
                // Each disconnected gateway is sent to the driver on its own, in list order; an
                // empty list sends nothing.
                _communication.Disconnect(gateway);
            }
        }

        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) => _communication.SendToMessage(contract);

        /// <summary>
        /// A new link starts with nothing deployed.
        /// </summary>
        private void HandleStatusChanged(VpnDriverCommunicationStatus status)
        {
            var connected = status == VpnDriverCommunicationStatus.Connected;
            // Repeated reports of the same state are ignored, so listeners see only real changes.
            if (connected == Connected)
            {
                return;
            }
            Log.Info($"{DriverName}: {(connected ? "connected" : "disconnected")}.");
            Connected = connected;
            // A new or lost link invalidates what was deployed, forcing the next synchronization
            // to send it again.
            _deployedConfig = null;
            OnConnectionChanged?.Invoke(connected);
        }
    }
}
