using System.Text.Json.Serialization;

namespace Shared.Vpn;

/// <summary>
/// One gateway of a site. The fields marked JsonIgnore are kept while the device runs: when the
/// gateway failed last and how healthy its apps were.
/// </summary>
public class VpnGateway
{
    public string Id { get; set; }
    public string Hostname { get; set; }
    public int Port { get; set; }
    public string Protocol { get; set; } = "tls";
    public int Weight { get; set; }

    [JsonIgnore]
    public DateTime DeadAt { get; set; } = DateTime.MinValue;

    [JsonIgnore]
    public uint AppsTotal { get; set; }

    [JsonIgnore]
    public uint AppsUnhealthy { get; set; }

    [JsonIgnore]
    public DateTime AppsHealthTime { get; set; } = DateTime.MinValue;
}
