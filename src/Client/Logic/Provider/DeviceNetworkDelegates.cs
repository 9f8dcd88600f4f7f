/*
 * Parameterless delegates for suspend, resume and IP address change notifications.
 */
namespace Shared.Client.Logic.Provider
{
    public delegate void Suspend();

    public delegate void Resume();

    public delegate void IpAddressChange();
}
