using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// The device claims token of the session, for those who send it on.
    /// </summary>
    public interface IDeviceClaimsTokenConsumer
    {
        DeviceClaimsToken? DeviceClaimsToken { get; }

        event Action<DeviceClaimsToken>? DeviceClaimsUpdated;
    }
}
