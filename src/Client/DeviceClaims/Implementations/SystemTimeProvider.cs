/*
 * Supplies the real system UTC clock wherever an ITimeProvider is expected.
 */
namespace Shared.Client.DeviceClaims.Implementations;

using System;

public class SystemTimeProvider : ITimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
}
