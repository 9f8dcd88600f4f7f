using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.DeviceClaims;

/// <summary>
/// Collects the device claims (system information, on-demand claims, device script results)
/// into the device claims token that goes with each authorization.
/// </summary>
public interface IDeviceClaimsHandler : IDeviceClaimsTokenConsumer
{
    Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract>? onDemandClaims,
        List<DeviceScriptChecksumContract>? deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);

    void CleanUp();
}
