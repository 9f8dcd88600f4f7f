/*
 * Drives one gateway's control-channel session as a polled state machine. The owner calls Process
 * with the current time, and once the reconnect timer has timed out it creates a control-channel
 * client if none exists, logs in, then sends token updates and pending unreachable-site lists.
 * Token-provider and device-claims events only set flags (_tokenAction,
 * _hasIncomingTokenDuringRequest), and later Process calls act on them. Requests are asynchronous
 * handlers kept in fields and polled on each pass until their result is collected. Exceptions
 * thrown while processing lead to token refreshes, timer resets or a never-timeout timer, and
 * Dispose unsubscribes the events and tears down the channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic
    {
        public bool IsConnected { get; private set; }

        /// <summary>
        /// True while not connected, while a login or token update is queued, or while an
        /// unreachable-site list waits to be sent. For example, when connected with _tokenAction
        /// Nothing and _pendingUnreachableSites null, it is false.
        /// </summary>
        public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing ||  _pendingUnreachableSites != null;

        public string GatewayName { get; }

        /// <summary>
        /// The next token request ProcessApis will make. A queued Login outranks Update:
        /// NewTokenArrived never turns Login into Update, because the login itself carries the
        /// current tokens.
        /// </summary>
        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }
            
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;

        private readonly IControlChannelFactory _controlChannelFactory;
        private IControlChannelClient _controlChannelClient;
        private readonly object _controlChannelDisposeLock = new object();
        private IControlChannelRequestHandler _loginRequestHandler;
        private IControlChannelRequestHandler _updateTokensRequestHandler;
        private readonly RetryTimer _reconnectRetryTimer;
        private readonly RetryTimer _unreachableSiteTimer;

        /// <summary>
        /// Set after asking the provider for a fresh claims token. While it is true, ProcessApis
        /// holds back the login until HandleClaimsTokenUpdated clears it.
        /// </summary>
        private bool _waitingClaimsTokenUpdate;
        /// <summary>
        /// Cleared when a login or update request is started and set by every accepted token event.
        /// If it is still set when that request completes, another update round follows so the
        /// newer token is sent too.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest;
        /// <summary>
        /// Marks that one claims-token refresh was already attempted. Process clears it after every
        /// pass that returns without throwing, so only an invalid-token error on the very next pass
        /// counts as a repeat.
        /// </summary>
        private bool _invalidClaimsTokenDetected;
        /// <summary>
        /// Null means nothing to send. A new list replaces the previous one instead of being merged
        /// with it.
        /// </summary>
        private IEnumerable<string> _pendingUnreachableSites;

        /// <summary>
        /// Starts at Login so the first pass with a connected channel logs in.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;
        private readonly string _siteId;
        private readonly string _debugName;

        public GatewayLogic(string siteId,
                            string gatewayName,
                            string debugName,
                            IControlChannelFactory controlChannelFactory,
                            ITokenProvider tokenProvider,
                            IDeviceClaimsTokenConsumer deviceTokenConsumer,
                            RetryTimer reconnectRetryTimer,
                            RetryTimer unreachableSiteTimer)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;

            _tokenProvider = tokenProvider;

            _controlChannelFactory = controlChannelFactory;

            _reconnectRetryTimer = reconnectRetryTimer;
            _unreachableSiteTimer = unreachableSiteTimer;
            
            // These subscriptions stay until CleanUp removes them, so Dispose is what detaches
            // this object from the provider and the device-claims consumer.
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer = deviceTokenConsumer;
            _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
        }

        /// <summary>
        /// Process does nothing until the reconnect timer reports a timeout, so this behavior
        /// switch decides whether and when further attempts run.
        /// </summary>
        private void ChangeTimeoutBehavior(RetryTimer.Behavior behavior)
        {
            _reconnectRetryTimer.TimeoutBehavior = behavior;
        }

        /// <summary>
        /// Only queues a new login for the next connected pass on the current channel; the existing
        /// client is not disposed here.
        /// </summary>
        public void ForceReconnect()
        {
            _tokenAction = TokenActions.Login;
        }

        /// <summary>
        /// The 3.0 buffer is added only while the site timer's behavior is Normal; ProcessApis
        /// later decides from the same timer when a non-empty list is sent.
        /// </summary>
        public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
        {
            _pendingUnreachableSites = siteNames;
            if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Normal)
            {
                _unreachableSiteTimer.AddTimeoutBuffer(3.0);
            }
        }

        /// <summary>
        /// Dropping the update handler abandons any in-flight update result, so the next update
        /// request is built from the newest tokens.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            _updateTokensRequestHandler = null;
            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        /// <summary>
        /// Null data is ignored. Clearing _waitingClaimsTokenUpdate releases a login that was held
        /// back after a refresh request.
        /// </summary>
        private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
        {
            if (authenticationData == null)
            {
                return;
            }

            Log.Debug(this.CreateCallerLog(_debugName, $"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));
            NewTokenArrived();
            _waitingClaimsTokenUpdate = false;
        }

        /// <summary>
        /// Expired entitlement tokens are not sent. The handler only sets flags, so it returns an
        /// already completed task.
        /// </summary>
        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return Task.CompletedTask;
            }

            Log.Debug(this.CreateCallerLog(_debugName, $"New entitlement token supplied. Will send it."));
            NewTokenArrived();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Skipped when the token is null or while entitlement validity is NotValidYet or
        /// ValidityUnknown; other validity states, Expired included, still queue an update.
        /// </summary>
        private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken deviceClaimsToken)
        {
            if (deviceClaimsToken == null ||
                _tokenProvider.EntitlementTokensValidity is TokenValidity.NotValidYet or TokenValidity.ValidityUnknown)
            {
                Log.Debug(this.CreateCallerLog(_debugName, $"Not updating device claims because tokens are not valid yet."));
                return;
            }

            Log.Debug(this.CreateCallerLog(_debugName, $"New device claims supplied. Will send it."));
            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Setting _tokenAction to Nothing leaves NeedsUpdate driven only by IsConnected and any
        /// pending site list.
        /// </summary>
        private void CleanUp()
        {
            DisposeControlChannel();

            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;

            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        /// <summary>
        /// The lock serializes teardown. Request handlers are cleared even when no client exists,
        /// so an old handler is never polled for a later channel. The factory is cleaned up before
        /// the client is disposed.
        /// </summary>
        private void DisposeControlChannel()
        {
            lock (_controlChannelDisposeLock)
            {
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;

                if (_controlChannelClient == null)
                {
                    return;
                }

                Log.Debug(this.CreateCallerLog(_debugName, $"Disposing control channel client"));

                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }

        /// <summary>
        /// Runs at most once per reconnect-timer period. The timer is restarted before any work, so
        /// an exception leaves a running wait behind it. A Failed result keeps that restarted
        /// timer, and any other result resets it.
        /// </summary>
        public void Process(Time currentTime)
        {
            if (!_reconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                _reconnectRetryTimer.RestartTimer(currentTime);

                ProcessResult result = ProcessInternal(currentTime);

                // Any pass that returns normally, Failed included, clears the invalid-claims
                // marker.
                _invalidClaimsTokenDetected = false;

                if (result == ProcessResult.Failed)
                {
                    IsConnected = false;
                    return;
                }

                _reconnectRetryTimer.Reset();

                // IsConnected becomes true only for Success on a connected channel. Continue and
                // Aborted leave it unchanged.
                if (result == ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected)
                {
                    IsConnected = true;
                }

                return;
            }
            catch (ClaimsTokenInvalidException exception)
            {
                Log.Warn(this.CreateCallerLog(_debugName, $"Could not process the claims token. Reason: {exception.Message}."));

                // The first invalid claims token asks the provider for one refresh. If the next
                // pass throws the same exception, the reconnect timer is switched to
                // ForceNeverTimeout instead.
                if (_invalidClaimsTokenDetected)
                {
                    ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
                }
                else
                {
                    _invalidClaimsTokenDetected = true;
                    Log.Warn(this.CreateCallerLog(_debugName, "Will try to refresh claims token once."));

                    // A login is queued and held until the new claims token arrives only when the
                    // provider accepts the refresh; otherwise the current action stays as it was.
                    if (_tokenProvider.RefreshClaimsToken(exception.TokenId))
                    {
                        _tokenAction = TokenActions.Login;
                        _waitingClaimsTokenUpdate = true;
                    }
                }
            }
            catch (NewClaimsTokenRequiredException exception)
            {
                Log.Warn(this.CreateCallerLog(_debugName, $"Rejected the claims token. Reason: {exception.Message}. Will try to refresh."));
                _reconnectRetryTimer.Reset();
                // Same pattern as the refresh above, but through UpdateTokenId: the login is
                // queued and held only when the provider accepts.
                if (_tokenProvider.UpdateTokenId(exception.TokenId, 0))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
            catch (NewEntitlementTokenRequiredException exception)
            {
                Log.Warn(this.CreateCallerLog(_debugName,
                                              $"Rejected the entitlement token. Reason: '{exception.Message}."));
                _reconnectRetryTimer.Reset();
                // Only asks the provider for a new entitlement token. If the provider then raises
                // OnEntitlementTokensUpdated with a non-expired token, an Update is queued.
                _tokenProvider.UpdateTokenId(exception.TokenId, 0);
            }
            catch (ApiVersionIncompatibleException exception)
            {
                Log.Error(this.CreateCallerLog(_debugName,
                                               $"Incompatible API version '{exception.Message}'."));
                // An incompatible API is handled like a repeated invalid claims token, by
                // switching the reconnect timer to ForceNeverTimeout.
                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn(this.CreateCallerLog(_debugName, "Session not found."));
                _reconnectRetryTimer.Reset();
                // A lost session forces a fresh login without waiting for a new claims token.
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (IOException exception)
            {
                // I/O failures are only logged and the client is kept. A later pass disposes it if
                // its Connection reports Disconnected.
                Log.Warn(this.CreateCallerLog(_debugName,
                                              $"Connection/request failed. Reason: '{exception.Message}'."));
            }
            catch (Exception exception) when (exception is InvalidDeviceClaimsException || exception is OperationFailedException)
            {
                Log.Error(this.CreateCallerLog(_debugName,
                                               $"Connection to failed due to '{exception.Message}'."));
            }

            // Reached only after one of the caught exceptions.
            IsConnected = false;
        }

        /// <summary>
        /// An expired claims or entitlement token fails the pass without touching the channel. A
        /// Disconnected client is dropped and replaced in the same pass, and every new client
        /// starts with Login.
        /// </summary>
        private ProcessResult ProcessInternal(Time currentTime)
        {
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }

            if (_controlChannelClient?.Connection == Connection.Disconnected)
            {
                Log.Warn(this.CreateCallerLog(_debugName,"Gateway connection is lost. Will reconnect."));
                DisposeControlChannel();
                IsConnected = false;
            }

            if (_controlChannelClient != null)
            {
                return ProcessApis(currentTime);
            }

            Log.Info(this.CreateCallerLog(_debugName, "Creating a new connection."));

            // Kept in a local so the field stays null when the factory throws IOException. Other
            // exceptions propagate to Process.
            IControlChannelClient tempControlChannelClient;
            try
            {
                tempControlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
            }
            catch (IOException ioException)
            {
                Log.Error(this.CreateCallerLog(_debugName, $"Connection problem with reason: {ioException.Message}."));
                return ProcessResult.Failed;
            }
            _controlChannelClient = tempControlChannelClient;
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;
            _tokenAction = TokenActions.Login;
            return ProcessApis(currentTime);
        }

        private bool ControlChannelConnected() => _controlChannelClient?.Connection == Connection.Connected;

        /// <summary>
        /// Returns Success while the channel is not yet connected, so Process resets the timer but
        /// leaves IsConnected unchanged. Steps run in order: login, then update, then unreachable
        /// sites, each only when the earlier steps have nothing outstanding.
        /// </summary>
        private ProcessResult ProcessApis(Time currentTime)
        {
            if (!ControlChannelConnected())
            {
                return ProcessResult.Success;
            }

            if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                ProcessResult loginResult = HandleLoginRequest(_controlChannelClient);
                // Aborted (expired entitlement token) skips the checks below. Unless a token
                // arrived meanwhile, the action is cleared and Aborted is returned, which Process
                // treats as a non-failure that does not mark the gateway connected. Continue and
                // Failed are returned as they are.
                if (loginResult != ProcessResult.Aborted)
                {
                    if (loginResult == ProcessResult.Failed)
                    {
                        Log.Info(this.CreateCallerLog(_debugName, "Rejected the login request."));
                    }

                    if (loginResult != ProcessResult.Success)
                    {
                        return loginResult;
                    }
                    Log.Info(this.CreateCallerLog(_debugName, $"Successfully logged in."));
                }

                // A token that arrived while the login was in flight turns the login into an
                // update within the same pass.
                if (!_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Nothing;
                    return loginResult;
                }

                _tokenAction = TokenActions.Update;
            }
            
            if (_tokenAction == TokenActions.Update)
            {
                ProcessResult updateResult = HandleUpdateTokensRequest(_controlChannelClient);
                // Aborted means there was nothing to send, so the update is dropped and the action
                // is cleared. Continue keeps Update for the next pass.
                if (updateResult != ProcessResult.Aborted)
                {
                    if (updateResult == ProcessResult.Failed)
                    {
                        Log.Info(this.CreateCallerLog(_debugName, "Rejected the update-tokens request."));
                    }

                    if (updateResult != ProcessResult.Success)
                    {
                        return updateResult;
                    }

                    Log.Info(this.CreateCallerLog(_debugName, $"Successfully updated tokens."));

                    // A newer token arrived during this update. NewTokenArrived has already set
                    // Update and cleared the handler, so Continue makes the next pass send again.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        return ProcessResult.Continue;
                    }
                }

                _tokenAction = TokenActions.Nothing;
            }

            // Sites are sent only when no token work is pending.
            if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
            {
                // An empty list is sent right away. With a non-empty list and Normal timer
                // behavior, the timer is restarted and the list waits. With any other behavior,
                // the list waits until the timer has timed out.
                if (_pendingUnreachableSites.Any())
                {
                    if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Normal)
                    {
                        _unreachableSiteTimer.RestartTimer(currentTime);
                        return ProcessResult.Success;
                    }
                    else if (!_unreachableSiteTimer.HasTimedOut(currentTime))
                    {
                        return ProcessResult.Success;
                    }
                }
                Log.Debug(this.CreateCallerLog(_debugName, $"Sending unreachable sites {_pendingUnreachableSites.ToQuotedArrayString()}."));

                // No handler is kept for this send. The list is cleared and the timer reset as
                // soon as the send starts.
                _controlChannelClient.BeginSendUnreachableSites(_pendingUnreachableSites);
                _pendingUnreachableSites = null;
                _unreachableSiteTimer.Reset();
            }

            return ProcessResult.Success;
        }

        /// <summary>
        /// An entitlement token whose expiration is earlier than local DateTime.Now resets the
        /// timer, asks for renewal and returns Aborted. Missing token info gives a null expiration,
        /// the comparison is then false, and the login proceeds.
        /// </summary>
        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            EntitlementTokenInfo? tokenInfo = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
            DateTime? expirationDateTime = tokenInfo?.ExpirationTime;
            if (expirationDateTime < DateTime.Now)
            {
                Log.Warn(this.CreateCallerLog(_debugName, "Entitlement Token has expired. Will renew."));
                _reconnectRetryTimer.Reset();
                _tokenProvider.UpdateTokenId(tokenInfo.Value.TokenId, 0);
                return ProcessResult.Aborted;
            }
            if (_loginRequestHandler == null)
            {
                _loginRequestHandler = CreateLoginRequest(controlChannelClient);
            }

            // No handler means no claims token was available. Success lets ProcessApis clear the
            // login action without sending anything.
            if (_loginRequestHandler == null)
            {
                return ProcessResult.Success;
            }

            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            // The field is cleared before the result is read, so the next login builds a new
            // request.
            IControlChannelRequestHandler loginRequestHandler = _loginRequestHandler;
            _loginRequestHandler = null;
            return loginRequestHandler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }

        /// <summary>
        /// Only the claims token is required; the device claims and entitlement tokens are passed
        /// even when null. The incoming-token flag is cleared as the request starts, so only tokens
        /// arriving after this point trigger a follow-up update.
        /// </summary>
        private IControlChannelRequestHandler CreateLoginRequest(IControlChannelClient controlChannelClient)
        {
            ClaimsToken claimsToken = _tokenProvider.ClaimsToken;
            DeviceClaimsToken deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            EntitlementToken entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return null;
            }

            Log.Info(this.CreateCallerLog(_debugName, "Logging in."));
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
        }

        /// <summary>
        /// Mirrors HandleLoginRequest, except that a missing handler returns Aborted so ProcessApis
        /// drops the update.
        /// </summary>
        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            if (_updateTokensRequestHandler == null)
            {
                _updateTokensRequestHandler = CreateTokenUpdateRequest(controlChannelClient);
            }

            if (_updateTokensRequestHandler == null)
            {
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            IControlChannelRequestHandler updateTokensRequestHandler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;
            return updateTokensRequestHandler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }

        /// <summary>
        /// Expired claims or entitlement tokens are replaced with null. The device claims token is
        /// passed as it is, and no request is made when all three are null.
        /// </summary>
        private IControlChannelRequestHandler CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
        {
            ClaimsToken claimsToken =
                _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
                        ? _tokenProvider.ClaimsToken
                        : null;
            DeviceClaimsToken deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            EntitlementToken entitlementToken =
                _tokenProvider.EntitlementTokensValidity != TokenValidity.Expired
                        ? _tokenProvider.GetEntitlementToken(_siteId)
                        : null;

            if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return null;
            }

            Log.Info(this.CreateCallerLog(_debugName, "Updating tokens."));
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
        }
    }
}
