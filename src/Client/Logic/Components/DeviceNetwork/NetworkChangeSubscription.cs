/*
 * Attaches a callback to OS network address change notifications for the object's lifetime and
 * detaches it on Dispose.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

using System.Net.NetworkInformation;

using Debug;
using Extensions;

public class NetworkChangeSubscription : INetworkChangeSubscription {
    /// <summary>
    /// Kept so Dispose removes the same delegate instance that was added.
    /// </summary>
    private readonly NetworkAddressChangedEventHandler _handler;
    /// <summary>
    /// False when adding the listener threw, in which case Dispose does nothing.
    /// </summary>
    private readonly bool _subscribed;

    public NetworkChangeSubscription(Action? onChangeReset) {
        _handler = (sender, args) => {
            onChangeReset?.Invoke();
        };
        
        try {
            NetworkChange.NetworkAddressChanged += _handler;
            _subscribed = true;
        }
        catch (NetworkInformationException e) {
            Log.Warn($"Failed to add network address change listener: {e.GetMessage()}");
        }
    }

    public void Dispose() {
        if (!_subscribed) {
            return;
        }
        
        try {
            NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException e) {
            Log.Warn($"Failed to remove network address change listener: {e.GetMessage()}");
        }
    }
}
