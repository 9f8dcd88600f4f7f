using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// One application that a gateway publishes, kept with all the fields it was sent with.
    /// </summary>
    public class AppContract
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Fields { get; set; } = new();
    }

    /// <summary>
    /// The applications of a gateway, by application id.
    /// </summary>
    public class AppsContract
    {
        [JsonPropertyName("apps")]
        public Dictionary<string, AppContract> Apps { get; set; } = new();
    }
}
