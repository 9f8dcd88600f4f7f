/*
 * Signatures of the events the driver link raises: an error with its VpnErrorCode, a site status
 * with optional ip4 and ip6 texts, link and connection state, per-site control-channel messages
 * and errors, and the seconds of network idleness.
 */
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public delegate void ErrorDelegate(VpnErrorCode code, string message);

    public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string? ip4, string? ip6);

    public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);

    public delegate void ControlChannelMessageReceivedDelegate(string siteId, object? message);

    public delegate void ControlChannelErrorReceivedDelegate(string siteId);

    public delegate void ConnectionChangedDelegate(bool connected);

    public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

    public enum VpnDriverCommunicationStatus
    {
        Disconnected,
        Connected
    }
}
