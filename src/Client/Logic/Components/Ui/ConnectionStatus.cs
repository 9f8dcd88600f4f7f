/*
 * Connection states, from idle through connecting and connected variants to disconnected.
 */
namespace Shared.Client.Logic.Components.Ui;

public enum ConnectionStatus
{
    Idle,
    Connecting,
    Connected,
    ConnectedAutoAuth,
    ConnectedRole,
    Disconnecting,
    Disconnected
}
