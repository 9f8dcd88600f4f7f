
namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    using Shared.Client.Logic.Components.Gateway.Types;

    /// <summary>
    /// The gateways of the site, as a gateway relays them.
    /// </summary>
    public record GatewayConfigRelay(List<Gateway> Gateways);

    /// <summary>
    /// The token with this id is to be renewed within TimeLeft seconds.
    /// </summary>
    public record TokenRenewal(string Id, int TimeLeft);

    public record TokenRevocation(string Id, string Reason, int TimeLeft);

    public record SessionRemoved(string Reason);
}
