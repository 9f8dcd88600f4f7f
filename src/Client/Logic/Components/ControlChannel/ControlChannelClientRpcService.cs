/*
 * Receives gateway-initiated JSON-RPC calls and forwards them to an IControlChannelRemedyEvents
 * receiver. Most methods take the raw params object, deserialize it with ConvertToContract, log a
 * summary, and call the matching receiver handler with a client-side type built from the contract.
 * Remedy requests (message, OTP, password, reason) are awaited, so the RPC reply is sent only
 * after the receiver finishes. Token, session, app and log notifications call the receiver
 * synchronously. Failures reach the gateway as LocalRpcException with a JSON-RPC error code.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.Logic.Components.ControlChannel {
    public class ControlChannelClientRpcService {
        private readonly IControlChannelRemedyEvents _receiver;

        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
        {
            this._receiver = receiver;
        }

        /// <summary>
        /// UseSingleObjectParameterDeserialization makes StreamJsonRpc pass the whole params object
        /// as one JsonNode instead of binding individual parameters.
        /// </summary>
        [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
        public void GatewayConfigRelay(JsonNode node) {
            var relay = ConvertToContract<GatewayConfigRelayContract>(node);
            Log.Debug($"Received gateway config relay with '{relay.Gateways.Count}' gateways");
            _receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(relay.Gateways));
        }

        [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
        public async Task RemedyActionsOneOfAsync(JsonNode node) {
            var contract = ConvertToContract<OneOfContract>(node);
            Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");

            // Actions run one at a time in listed order, each awaited before the next. Unknown
            // action types are skipped silently, and every action shares the contract's group id
            // and display name.
            foreach (var action in contract.Actions) {
                switch (action.Type) {
                    case "display-message":
                        await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(action.Message, action.ActionIdentifier, contract.GroupId));
                        break;
                    case "otp-authentication":
                        // OTP needs ProviderId as a GUID string parsed here; a value that is not a
                        // GUID throws before the receiver is called.
                        await _receiver.HandleOtpAsync(new RemedyOtp(action.Message,
                            new RemedyProperties(action.ClaimSuffix, new Guid(action.ProviderId), contract.DisplayName),
                            action.ActionIdentifier, contract.GroupId));
                        break;
                    case "password-authentication":
                        // Password passes ProviderId unparsed, while reason uses Guid.Empty
                        // because it has no provider.
                        await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(action.Message, new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName), action
                            .ActionIdentifier, contract.GroupId));
                        break;
                    case "reason":
                        await _receiver.HandleReasonAsync(new RemedyReason(action.Message, new RemedyProperties(action.ClaimSuffix, Guid.Empty, contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                        break;
                }
            }
        }

        [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
        public async Task DisplayMessageAsync(JsonNode node) {
            var remedyContract = ConvertToContract<DisplayMessageContract>(node);
            Log.Debug("Display Message '" + remedyContract.Message + "'");
            // A standalone message carries no group id, unlike messages inside a one-of.
            await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(remedyContract.Message, remedyContract.ActionIdentifier));
        }

        [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task OtpAuthenticationAsync(JsonNode node) {
            var remedyContract = ConvertToContract<RemedyContract>(node);
            Log.Debug("On Otp '" + remedyContract.ProviderId + "'");
            // The remedy name comes from ParseRemedyName, unlike the one-of path, which uses the
            // contract's display name.
            await _receiver.HandleOtpAsync(
                new RemedyOtp(remedyContract.Message, new RemedyProperties(remedyContract.ClaimSuffix, new Guid(remedyContract.ProviderId), ParseRemedyName(remedyContract)), remedyContract.ActionIdentifier));
        }
        
        [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task PasswordAuthenticationAsync(JsonNode node) {
            var remedyContract = ConvertToContract<RemedyContract>(node);
            Log.Debug("On EnterPassword '" + remedyContract.Message + "'");
            await _receiver.HandleEnterPasswordAsync(
                new RemedyEnterPassword(remedyContract.Message, new RemedyProperties(remedyContract.ClaimSuffix, remedyContract.ProviderId, ParseRemedyName(remedyContract)), remedyContract.ActionIdentifier));
        }

        [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
        public async Task ReasonAsync(JsonNode node) {
            var remedyContract = ConvertToContract<RemedyContract>(node);
            Log.Debug("On Reason '" + remedyContract.Message + "'");
            await _receiver.HandleReasonAsync(
                new RemedyReason(remedyContract.Message, new RemedyProperties(remedyContract.ClaimSuffix, Guid.Empty, ParseRemedyName(remedyContract)), remedyContract.ActionIdentifier));
        }

        [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
        public void TokenRenewalNotification(JsonNode node) {
            var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
            Log.Debug("On Token renewal notification '" + contract.Id + "'");
            // Forwarded synchronously; the reply is returned as soon as the receiver call returns.
            _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
        }

        [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
        public void TokenRevocation(JsonNode node) {
            var contract = ConvertToContract<TokenRevocationContract>(node);
            Log.Debug("On Token revocation notification '" + contract.Id + "'");
            _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
        }

        [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
        public void SessionRemoved(JsonNode node) {
            var contract = ConvertToContract<SessionRemovedContract>(node);
            Log.Debug("On Session removed notification '" + contract.Reason + "'");
            _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
        }

        /// <summary>
        /// Unlike the other handlers, the payload binds straight to a dictionary parameter and
        /// skips ConvertToContract, so no null-contract check happens here.
        /// </summary>
        [JsonRpcMethod("app-update")]
        public void AppUpdate(System.Collections.Generic.Dictionary<string, AppContract> apps) {
            // The dictionary is only serialized for logging when debug output is on, which avoids
            // the cost otherwise.
            if (Log.IsDebugEnabled)
                Log.Debug("On Apps Update notification '" + Serializer.ToJson(apps) + "'");
            _receiver.HandleAppUpdate(new AppsContract() {
                Apps = apps
            });
        }
        
        [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
        public void SendLogs(JsonNode node)
        {
            if (Log.IsDebugEnabled)
                Log.Debug("On Send Logs notification '" + Serializer.ToJson(node) + "'");
            var contract = ConvertToContract<SendLogsContract>(node);
            // A NotImplementedException from the receiver is reported with its own code, -33000,
            // separate from the InvocationError used for any other failure. The specific catch
            // must stay first or the general one would absorb it.
            try
            {
                _receiver.HandleSendLogs(contract.Id, contract.Hostname);
            }
            catch (NotImplementedException)
            {
                throw new LocalRpcException("Log collection is not supported on this Client.") { ErrorCode = -33000 };
            }
            catch (Exception e)
            {
                Log.Error("Failed to collect logs. " + e);
                throw new LocalRpcException("Failed to collect logs. " + e.Message) { ErrorCode = (int)JsonRpcErrorCode.InvocationError };
            }
        }
        
        /// <summary>
        /// A non-empty Name wins. For example, Name "" with DisplayName "X" gives "X"; if both are
        /// empty, DisplayName is returned as is.
        /// </summary>
        private static string ParseRemedyName(RemedyContract contract) {
            return string.IsNullOrEmpty(contract.Name) ? contract.DisplayName : contract.Name;
        }

        /// <summary>
        /// A JSON null deserializes to null and is turned into an InvalidRequest error. A payload
        /// whose shape does not fit T throws from the deserializer instead and never reaches this
        /// check.
        /// </summary>
        private static T ConvertToContract<T>(JsonNode node) {
            var contract = System.Text.Json.JsonSerializer.Deserialize<T>(node);
            if (contract != null)
                return contract;
            Log.Warn("Failed to convert control channel contract.");
            throw new LocalRpcException("Invalid request") { ErrorCode = (int)JsonRpcErrorCode.InvalidRequest };
        }
    }
}
