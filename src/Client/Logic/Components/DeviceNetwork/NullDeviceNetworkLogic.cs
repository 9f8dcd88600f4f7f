/*
 * Inert IDeviceNetworkLogic that uses the interface's empty default Initialize, Process and
 * ResetTimeout and never raises its events.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

using Client.Logic.Provider;

public class NullDeviceNetworkLogic : IDeviceNetworkLogic  {
    public event Suspend? OnSuspend;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;
    public void Dispose() {
    }
}
