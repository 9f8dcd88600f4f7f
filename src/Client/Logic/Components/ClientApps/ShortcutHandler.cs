using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Web shortcuts (http and https) are handed to the UI as weblinks; other schemes are not
/// supported by the service.
/// </summary>
public class ShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public bool HandleUrl(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) ||
            (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp))
        {
            return false;
        }

        WeblinkActivated?.Invoke(parsed.AbsoluteUri);
        return true;
    }
}
