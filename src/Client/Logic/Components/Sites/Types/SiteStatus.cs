using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// The state of one site as the driver reports it: "up" once its tunnel carries traffic,
    /// "disconnected" when it has none.
    /// </summary>
    public class SiteStatus
    {
        public const string Up = "up";
        public const string Disconnected = "disconnected";

        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("host")]
        public string Host { get; set; }

        [JsonPropertyName("ip")]
        public string Ip { get; set; }

        [JsonPropertyName("error-code")]
        public VpnErrorCode VpnErrorCode { get; set; }

        public override string ToString()
        {
            return $"{Status} {Host} {Ip} {VpnErrorCode}";
        }
    }

    /// <summary>
    /// The status of each site, by site name.
    /// </summary>
    public class Sites
    {
        public Sites() : this(new Dictionary<string, SiteStatus>())
        {
        }

        public Sites(Dictionary<string, SiteStatus> statuses)
        {
            Statuses = statuses;
        }

        public Dictionary<string, SiteStatus> Statuses { get; }
    }
}
