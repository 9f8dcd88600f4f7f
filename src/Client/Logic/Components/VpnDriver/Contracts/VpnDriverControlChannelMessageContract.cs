using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts
{
    /// <summary>
    /// A control-channel message for a site, as the driver's "send-to" carries it.
    /// </summary>
    public class VpnDriverControlChannelMessageContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("site-id")]
        public string SiteId { get; set; }

        [JsonPropertyName("message")]
        public object Message { get; set; }
    }
}
