namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// A registration for the system's address-change events, ended by Dispose.
/// </summary>
public interface INetworkChangeSubscription : IDisposable {
}
