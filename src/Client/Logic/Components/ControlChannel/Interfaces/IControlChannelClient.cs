using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public enum Connection
    {
        Connected,
        Disconnected
    }

    /// <summary>
    /// The control session with a gateway; each request returns at once with a handler to poll.
    /// </summary>
    public interface IControlChannelClient : IDisposable
    {
        Connection Connection { get; }

        IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

        IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

        void BeginSendUnreachableSites(IEnumerable<string> siteNames);
    }

    public interface IControlChannelRequestHandler
    {
        bool ResultCollected();

        /// <summary>
        /// The gateway's answer; throws the error that the request ended with.
        /// </summary>
        bool GetResult();
    }
}
