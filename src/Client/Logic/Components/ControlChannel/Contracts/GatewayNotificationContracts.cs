/*
 * JSON shapes of gateway notifications: relayed gateway lists, token renewal and revocation,
 * session removal, and log-send requests. Revocation extends renewal, so it also carries id and
 * timeLeft along with its reason. The JsonPropertyName attributes fix the wire names, whatever the
 * C# property is called.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    using Shared.Client.Logic.Components.Gateway.Types;

    public class GatewayConfigRelayContract
    {
        [JsonPropertyName("gateways")]
        public List<Gateway> Gateways { get; set; } = new();
    }

    public class TokenRenewalNotificationContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("timeLeft")]
        public int TimeLeft { get; set; }
    }

    public class TokenRevocationContract : TokenRenewalNotificationContract
    {
        [JsonPropertyName("reason")]
        public string Reason { get; set; }
    }

    public class SessionRemovedContract
    {
        [JsonPropertyName("reason")]
        public string Reason { get; set; }
    }

    public class SendLogsContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; }
    }
}
