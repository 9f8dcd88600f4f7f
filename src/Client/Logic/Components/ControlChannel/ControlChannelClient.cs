/*
 * Sends login, token-update and unreachable-site requests to a gateway over a StreamJsonRpc
 * connection, and reports each outcome through a handler object returned to the caller. Each
 * request stamps the API version onto its contract and invokes the remote method with a timeout
 * token. A continuation on the default scheduler then turns success, fault or cancellation into a
 * boolean result on the handler. Faults are mapped from gateway error codes to client exceptions,
 * using the token ids stored by the last login or update so the exception can name the rejected
 * token. Disconnects, whether raised by the RPC layer or by Dispose, set Connection to
 * Disconnected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel {
    public class ControlChannelClient : IControlChannelClient {
        /// <summary>
        /// Values follow declaration order from 0 and are matched by casting the gateway's integer
        /// error code, so reordering or inserting members changes which gateway code lands on which
        /// case.
        /// </summary>
        private enum ControlChannelErrorCodes {
            NoSession,
            ServerError,
            InvalidMessage,
            ClaimsTokenInvalid,
            EntitlementTokenInvalid,
            ClaimsTokenExpired,
            EntitlementTokenExpired,
            EntitlementTokenRevoked,
            ClaimsTokenRevoked,
            UntrustedClaimsTokenInvalid
        }
        private readonly JsonRpc _rpc;
        private readonly int _apiVersion;
        private readonly string _debugName;
        /// <summary>
        /// Ids of the most recently sent tokens, kept only so ConvertFromErrorCode can attach them
        /// to token exceptions; written by the Begin methods and read later on a thread-pool
        /// continuation.
        /// </summary>
        private string _claimsTokenId;
        private string _entitlementTokenId;

        public ControlChannelClient(JsonRpc rpc, int apiVersion, string debugName) {
            // Reported as Connected from construction; only HandleDisconnect changes it
            // afterwards.
            Connection = Interfaces.Connection.Connected;
            this._apiVersion = apiVersion;
            this._debugName = debugName;
            _rpc = rpc;
            _rpc.Disconnected += HandleDisconnect;
        }

        public Connection Connection { get; private set; }

        public void Dispose() {
            // Unsubscribing first means a Disconnected event raised while disposing does not reach
            // HandleDisconnect; the direct call with nulls then sets Disconnected and skips the
            // detailed log.
            _rpc.Disconnected -= HandleDisconnect;
            _rpc.Dispose();
            HandleDisconnect(null, null);
        }

        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken) {
            Log.Debug(_debugName.CreateCallerLog($"Begin login request with '{claimsToken.Info.TokenId}'."));
            // Ids are stored before sending so a failure reply for this request can name the
            // tokens it carried.
            _claimsTokenId = claimsToken.Info.TokenId;
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            var authToken = new AuthTokenContract() {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };
            return BeginRequest<bool>("login", authToken);
        }

        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken) {
            Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));
            // Every token is optional here: a null token keeps the previously stored id and sends
            // a null field, e.g. updating only the entitlement token leaves the claims id from
            // login in place.
            if (claimsToken != null)
                _claimsTokenId = claimsToken.Info.TokenId;
            if (entitlementToken != null)
                _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            var authToken = new AuthTokenContract() {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };
            return BeginRequest<bool>("update-tokens", authToken);
        }

        /// <summary>
        /// The handler returned by BeginRequest is dropped, so the outcome reaches no caller beyond
        /// the completion log.
        /// </summary>
        public void BeginSendUnreachableSites(IEnumerable<string> siteNames)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin send unreachable sites request."));
            var request = new UnreachableSitesContract()
            {
                Sites = siteNames
            };
            BeginRequest<bool>("unreachable-sites", request);
        }

        /// <summary>
        /// T is only the expected remote result type; the returned value is never read and the
        /// handler always receives a bool success flag. The handler is returned at once, before the
        /// call completes.
        /// </summary>
        private ControlChannelRequestHandler BeginRequest<T>(string method, IGatewayContract data) {
            data.Version = _apiVersion;
            var handler = new ControlChannelRequestHandler(_debugName);
            // The timeout source lives until the call finishes and is disposed first thing in the
            // continuation.
            var cancellation = CommunicationHelper.GetTimeoutTokenSource();
            _rpc.InvokeWithParameterObjectAsync<T>(method, data, cancellation.Token)
                .ContinueWith(task => {
                        cancellation.Dispose();
                        Log.Debug(_debugName.CreateCallerLog($"Request '{method}' completed."));
                        if (task.IsFaulted) {
                            // Unwraps the AggregateException so ConvertFromErrorCode sees the RPC
                            // exception type; with no inner exception the aggregate itself is
                            // passed and maps to null.
                            var e = task.Exception.InnerException ?? task.Exception;
                            handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, ConvertFromErrorCode(e)), method);
                        } else if (task.IsCanceled) {
                            // Cancellation, including the timeout token firing, is reported the
                            // same way as a lost connection, as an IOException.
                            handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, new IOException()), method);
                        } else {
                            handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(true), method);
                        }
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default);

            return handler;
        }

        private Exception ConvertFromErrorCode(Exception e) {
            // Both RPC exception kinds carry an integer code that is cast to the enum. Any other
            // exception type yields null, so the handler gets a failure with no exception
            // attached.
            return e switch {
               Communication.Rpc.RpcException rpc  => ConvertFromErrorCode((ControlChannelErrorCodes) rpc.RpcError.Code, rpc),
               RemoteInvocationException invocation => ConvertFromErrorCode((ControlChannelErrorCodes) invocation.ErrorCode, invocation),
               ConnectionLostException  => new IOException(),
               _ => null
           };
        }

        /// <summary>
        /// Example: code 5 casts to ClaimsTokenExpired and yields NewClaimsTokenRequiredException
        /// with the stored claims token id. InvalidMessage (2) has no case of its own, so it falls
        /// to default together with undefined codes such as 42.
        /// </summary>
        private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e) {
            switch (code) {
                case ControlChannelErrorCodes.NoSession:
                    return new SessionNotFoundException();
                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                    return new InvalidDeviceClaimsException(code.ToString(), e);
                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException(_debugName.CreateCallerLog("Internal Server Error on gateway. " + e.Message + "."), e);
                default:
                    return new OperationFailedException(_debugName.CreateCallerLog("Something is not right. " + e.Message + "."), e);
            }
        }

        /// <summary>
        /// Called with nulls from Dispose, in which case only the generic line is logged. Stream
        /// errors are logged at Debug and every other reason at Warn.
        /// </summary>
        private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args) {
            Debug.Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));
            if (args != null) {
                string description = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
                if (args.Reason == DisconnectedReason.StreamError)
                    Debug.Log.Debug(description);
                else
                    Debug.Log.Warn(description);
            }

            Connection = Interfaces.Connection.Disconnected;
        }
    }
}
