/*
 * Exposes the JSON-RPC methods the driver calls on the client, each bound by its wire name and
 * handed straight to the owning VpnDriverCommunication. It keeps no state of its own; VpnRpc
 * registers it as the local target, so these methods run when the driver's calls arrive on the
 * link.
 */
using System.Text.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The calls that the driver makes to the client, handed to the driver communication.
    /// </summary>
    public class VpnDriverRpcService
    {
        private readonly VpnDriverCommunication _owner;

        public VpnDriverRpcService(VpnDriverCommunication owner)
        {
            _owner = owner;
        }

        [JsonRpcMethod("status")]
        public void Status(Dictionary<string, SiteStatus> sites, string? ip4 = null, string? ip6 = null) => _owner.HandleOnStatusDelegate(sites, ip4, ip6);

        [JsonRpcMethod("log")]
        public void Log(string message) => _owner.HandleOnLogDelegate(message);

        [JsonRpcMethod("error")]
        public void Error(int code, string message) => _owner.HandleError((VpnErrorCode)code, message);

        [JsonRpcMethod("send-to")]
        public void SendTo(string id, string siteId, JsonElement message) => _owner.HandleOnSendToMessage(id, siteId, message);

        [JsonRpcMethod("send-to-error")]
        public void SendToError(string id, string siteId) => _owner.HandleOnSendToError(id, siteId);

        [JsonRpcMethod("pause-resume")]
        public void PauseResume(bool pause) => _owner.HandlePauseResume(pause);

        [JsonRpcMethod("network-idle")]
        public void NetworkIdle(uint secondsIdle) => _owner.HandleNetworkIdleStatus(secondsIdle);
    }
}
