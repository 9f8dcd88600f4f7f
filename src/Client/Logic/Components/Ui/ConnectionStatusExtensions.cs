/*
 * Extension methods that group ConnectionStatus values into connected, logged-in and disconnected
 * states.
 */
namespace Shared.Client.Logic.Components.Ui;

public static class ConnectionStatusExtensions
{
    public static bool IsConnected(this ConnectionStatus connectionStatus) => connectionStatus is
        ConnectionStatus.Connected or
        ConnectionStatus.ConnectedAutoAuth or
        ConnectionStatus.ConnectedRole;
    
    /// <summary>
    /// Logged in also covers Connecting, so a connection still being set up counts as logged in.
    /// </summary>
    public static bool IsLoggedIn(this ConnectionStatus connectionStatus) => connectionStatus.IsConnected() || connectionStatus == ConnectionStatus.Connecting;

    /// <summary>
    /// Disconnecting already counts as disconnected.
    /// </summary>
    public static bool IsDisconnected(this ConnectionStatus connectionStatus) =>
        connectionStatus == ConnectionStatus.Disconnected || connectionStatus == ConnectionStatus.Disconnecting;
}
