/*
 * Gives the current UTC time through an interface, so the clock can be replaced.
 */
namespace Shared.Client.DeviceClaims.Implementations;

public interface ITimeProvider
{
    DateTime UtcNow { get; }
}
