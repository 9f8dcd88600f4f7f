/*
 * Device identity: a stable id, an optional machine name, and the platform name.
 */
namespace Shared.Client.DeviceClaims.Interfaces
{
    public class DeviceInfo
    {
        public string DeviceId { get; set; }
        public string? MachineName { get; set; }
        public string Platform { get; set; }
    }
}
