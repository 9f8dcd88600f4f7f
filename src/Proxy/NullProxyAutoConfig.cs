using Shared.Debug;

namespace Shared.Proxy;

/// <summary>
/// For systems without per-user proxy settings: the settings live in memory only. It starts with
/// no proxy and hands back what was last set.
/// </summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    private OsProxyConfig _config = new OsProxyConfig();

    public OsProxyConfig GetOsProxyConfig() => _config;

    public void SetOsProxyConfig(OsProxyConfig config)
    {
        Log.Debug($"Proxy settings: PAC URL '{config.AutoConfigUrl}' enabled {config.IsAutoConfigUrlEnabled}");
        _config = config;
    }
}
