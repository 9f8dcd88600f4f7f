namespace Shared.Vpn;

/// <summary>
/// A site's tunnel: Connected once the tunnel is open, Up once its gateway said it is ready.
/// </summary>
public enum VpnSiteStatus
{
    Down,
    Connected,
    Up
}
