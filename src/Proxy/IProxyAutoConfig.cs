namespace Shared.Proxy;

/// <summary>
/// Reads and replaces the current user's proxy settings of the operating system.
/// </summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();

    void SetOsProxyConfig(OsProxyConfig config);
}
