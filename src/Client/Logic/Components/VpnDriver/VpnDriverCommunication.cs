/*
 * Wraps a VpnRpc JSON-RPC link to the VPN driver. Outgoing calls go through SendNotification and
 * SendRequest, which turn transport failures into IOException after reporting the link as
 * disconnected. The public Handle* methods are called by the VpnDriverRpcService built around this
 * instance, and they re-raise driver messages as events. OnStatusChanged reports Connected from
 * Connect and Disconnected from Close, from the rpc's OnDisconnected and from failed sends. When
 * the multi-user shim enables, Deploy adds a mapping for the first site's allocated IPv4 address
 * and each disconnect path removes it; otherwise the mapping helpers do nothing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverCommunication
    {
        public event ErrorDelegate OnError;
        public event SiteStatusChangedDelegate? OnSiteStatusChanged;
        public event CommunicationStatusChangedDelegate? OnStatusChanged;
        public event ControlChannelMessageReceivedDelegate? OnSendToMessageReceived;
        public event ControlChannelErrorReceivedDelegate? OnSendToErrorReceived;
        public event PauseOrResumeDelegate? OnPauseOrResumeReceived;
        public event NetworkIdleStatusDelegate? OnNetworkIdleStatusReceived;

        /// <summary>
        /// Set only in the constructor when shim_mum_enable returns SUCCESS; both mapping helpers
        /// check it, so without the shim no mapping call is made.
        /// </summary>
        private readonly bool _isMultiClient;
        private readonly VpnRpc _rpc;

        public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            // The service holds this instance so calls arriving from the driver reach the Handle*
            // methods here.
            var vpnDriverRpcService = new VpnDriverRpcService(this);
            _rpc = new VpnRpc(vpnDriverRpcService, vpnDriverCommunicationFactory);
            // A link dropped by the rpc layer goes through the same path as a local disconnect:
            // status Disconnected and mapping removed.
            _rpc.OnDisconnected += HandleDisconnect;
            var res = SslWrapper.shim_mum_enable();
            // NO_DLL counts as an ordinary single-user install and is not logged; any other
            // non-success result logs a warning, and multi-user mode stays off in both cases.
            if (res == SslWrapper.ShimMumResult.SUCCESS)
            {
                _isMultiClient = true;
                Log.Info("Multi-user mode enabled");
            }
            else if (res != SslWrapper.ShimMumResult.NO_DLL)
            {
                Log.Warn($"Multi-user install found, but filter failed to load, error={res}");
            }
        }

        public void HandlePauseResume(bool pause)
        {
            var pauseOrResume = pause ? "Pause" : "Resume";
            Log.Info($"'{pauseOrResume}' received from the driver.");
            OnPauseOrResumeReceived?.Invoke(pause);
        }

        public void HandleNetworkIdleStatus(uint secondsIdle)
        {
            Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
            OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
        }

        /// <summary>
        /// A failed hello does not make Connect fail, because HandleHello swallows the IOException.
        /// SendNotification has already called HandleDisconnect by then, so listeners see Connected
        /// followed by Disconnected.
        /// </summary>
        public void Connect()
        {
            _rpc.Connect();
            SetStatus(VpnDriverCommunicationStatus.Connected);
            HandleHello();
        }

        private void MumRemoveMapping()
        {
            if (_isMultiClient)
            {
                Log.Info($"Removing multi-user mapping");
                SslWrapper.shim_mum_remove_mapping();
            }
        }

        /// <summary>
        /// A null address means no mapping is added, even in multi-user mode.
        /// </summary>
        private void MumAddMapping(string? ip)
        {
            if (_isMultiClient && ip != null)
            {
                Log.Info($"Adding multi-user mapping for {ip}");
                SslWrapper.shim_mum_add_mapping(ip);
            }
        }

        /// <summary>
        /// HandleDisconnect reports Disconnected and removes the mapping before the rpc is closed,
        /// and removal runs once more afterwards.
        /// </summary>
        public void Close()
        {
            HandleDisconnect();
            _rpc.Close();
            // Note, the vpnd-host will take care of removing the mapping in case of an abort.
            MumRemoveMapping();
        }

        public void Deploy(SiteConfig siteConfig)
        {
            Log.Trace("deploy");
            SendRequest("deploy", siteConfig);
            // Only the first site's address is mapped, and only after the deploy request returns;
            // if SendRequest throws, no mapping is added.
            MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
        }

        public void UnDeploy()
        {
            Log.Trace("undeploy");
            SendNotification("undeploy");
            MumRemoveMapping();
        }

        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            Log.Trace("disconnect");
            SendNotification("disconnect", disconnectedGateway);
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            Log.Trace("setloglevel");
            var stringLogLevel = logLevel.ToString();
            // When the driver answers with a remote error, SendRequest<T> raises OnError and
            // returns default, which is 0 for int. That case passes this check, so only a nonzero
            // reply throws here.
            var result = SendRequest<int>("setloglevel", stringLogLevel);
            if (result != 0)
            {
                throw new Base.Exceptions.OperationFailedException("Couldn't set loglevel");
            }
        }

        public void LogExtraInfo()
        {
            Log.Trace("log-extra-info");

            // Requesting this information is best-effort.
            try
            {
                // Any failure is swallowed here, but a transport failure has already closed the
                // rpc and reported Disconnected inside SendRequest.
                SendRequest("log-extra-info", null, timeoutMilliseconds: 1000);
            }
            catch (Exception)
            {
                Log.Warn("Failed to request logging of extra information.");
            }
        }

        private void HandleDisconnect()
        {
            SetStatus(VpnDriverCommunicationStatus.Disconnected);
            MumRemoveMapping();
        }

        private void SetStatus(VpnDriverCommunicationStatus status)
        {
            NotifyOnStatusChanged(status);
        }

        /// <summary>
        /// Notifications get no reply. IO, cancellation and aggregate failures report the link
        /// disconnected and are rethrown as a bare IOException carrying the original message, so
        /// callers handle a single exception type.
        /// </summary>
        private void SendNotification(string method, object? parameter = null)
        {
            try
            {
                _rpc.Notification(method, parameter);
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// The catch order matters. An AggregateException wrapping a driver-side
        /// RemoteInvocationException must be matched first, raising OnError and becoming an
        /// RpcException with the same code and message. Otherwise the general filter below would
        /// treat a driver error as a lost connection.
        /// </summary>
        private void SendRequest(string method, object? parameters, int? timeoutMilliseconds = null)
        {
            try
            {
                _rpc.Request(method, parameters, timeoutMilliseconds);
            }
            catch (AggregateException ae) when (ae.InnerException is StreamJsonRpc.RemoteInvocationException rie)
            {
                HandleError((VpnErrorCode)rie.ErrorCode, rie.Message);
                throw new Communication.Rpc.RpcException(new Communication.Rpc.RpcError
                {
                    Code = rie.ErrorCode,
                    Message = rie.Message
                });
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                // Unlike the other send paths, this one also closes the rpc before reporting the
                // disconnect.
                _rpc?.Close();
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Here the remote error arrives unwrapped, and it yields default instead of an exception
        /// after OnError is raised.
        /// </summary>
        private T? SendRequest<T>(string method, params object[] parameters)
        {
            try
            {
                return _rpc.Request<T>(method, parameters);
            }
            catch (StreamJsonRpc.RemoteInvocationException rpcException)
            {
                HandleError((VpnErrorCode)rpcException.ErrorCode, rpcException.Message);
                return default;
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }

        public void HandleOnLogDelegate(string logMessage)
        {
            Log.Debug($"Log:{logMessage}");
        }

        public void HandleError(VpnErrorCode vpnErrorCode, string message)
        {
            OnError?.Invoke(vpnErrorCode, message);
        }

        public void HandleOnStatusDelegate(System.Collections.Generic.Dictionary<string, SiteStatus> sites, string? ip4, string? ip6)
        {
            if (Log.IsDebugEnabled)
            {
                // Serializing the whole dictionary is done only when debug output would actually
                // be written.
                Log.Debug($"OnStatus: '{Serializer.ToJson(sites)}'");
            }
            NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
        }

        public void SendToMessage(VpnDriverControlChannelMessageContract contract)
        {
            if (Log.IsTraceEnabled)
            {
                Log.Trace($"'{Serializer.ToJson(contract)}'");
            }

            // Making the id optional in the driver seems hard, so let's send a dummy value for now,
            // as old drivers will try to access it when receiving a notification.
            contract.Id = "staticid";
            // Whatever Id the caller set is overwritten before sending.
            SendNotification("send-to", contract);
        }

        public void HandleOnSendToMessage(string id, string siteId, object message)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"'{id}', '{siteId}', '{Serializer.ToJson(message)}'");
            }
            // The id is only logged; subscribers receive just the site id and the message.
            OnSendToMessageReceived?.Invoke(siteId, message);
        }

        public void HandleOnSendToError(string id, string siteId)
        {
            Log.Debug($"'{id}', '{siteId}'");
            OnSendToErrorReceived?.Invoke(siteId);
        }

        /// <summary>
        /// A send failure here is logged and dropped, but the disconnect status raised inside
        /// SendNotification remains.
        /// </summary>
        public void HandleHello()
        {
            try
            {
                SendNotification("hello");
            }
            catch (System.IO.IOException e)
            {
                // No rush to send "Hello"
                Log.Warn($"Unable to send notification '{e.Message}'");
            }
        }

        private void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
        {
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        }

        private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
        {
            OnStatusChanged?.Invoke(status);
        }

        public delegate void PauseOrResumeDelegate(bool pause);

        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
    }
}
