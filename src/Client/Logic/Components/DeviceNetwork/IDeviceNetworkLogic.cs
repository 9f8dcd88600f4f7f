namespace Shared.Client.Logic.Components.DeviceNetwork;

using Base.Types;

using Client.Logic.Provider;

/// <summary>
/// Members have empty default bodies, so an implementer must supply only the events and Dispose.
/// Initialize, Process and ResetTimeout do nothing unless the implementer defines them.
/// </summary>
public interface IDeviceNetworkLogic : IDisposable {
    /// <summary>
    /// Activate Device Network on start of Application Logic. Uses its timer check if IP address has changed. 
    /// </summary>
    public void Initialize() {
    }

    /// <summary>
    /// To be called through every iteration of the Application Logic, this will update the Check Device Network Timer
    /// and potentially trigger <see cref="OnResume"/> or <see cref="OnSuspend"/>
    /// </summary>
    /// <param name="currentTime"></param>
    public void Process(Time currentTime) {
    }

    /// <summary>
    /// Reset the Check Network Timer. 
    /// </summary>
    /// <param name="addSeconds"></param>
    public void ResetTimeout(int? addSeconds = null) {
    }

    /// <summary>
    /// Triggered whenever the Check Device Network Timer has timed out AND a trusted network has been detected. 
    /// </summary>
    event Suspend? OnSuspend;

    /// <summary>
    /// Triggered whenever device has been previously suspended and the Check Device Network Timer has timed out but a trusted network has not been detected.
    /// </summary>
    event Resume? OnResume;

    /// <summary>
    /// Triggered whenever the device's set of valid IP addresses has changed.
    /// </summary>
    event IpAddressChange? OnIpAddressChange;
}
