/*
 * JSON payload naming a site and a gateway. The "id" property holds the same fixed value for every
 * instance.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public class DisconnectedGateway
    {
        /// <summary>
        /// Set by the initializer, not the constructor, so no caller can change it.
        /// </summary>
        [JsonPropertyName("id")]
        public readonly string ConfigId = "staticid";

        [JsonPropertyName("site-id")]
        public readonly string SiteId;

        [JsonPropertyName("gw-id")]
        public readonly string GatewayId;

        public DisconnectedGateway(string siteId, string gatewayId)
        {
            SiteId = siteId;
            GatewayId = gatewayId;
        }
    }
}
