using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// The parameters of a request to a gateway, carrying the API version of the site.
    /// </summary>
    public interface IGatewayContract
    {
        int Version { get; set; }
    }

    public class UnreachableSitesContract : IGatewayContract
    {
        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("sites")]
        public IEnumerable<string> Sites { get; set; }
    }
}
