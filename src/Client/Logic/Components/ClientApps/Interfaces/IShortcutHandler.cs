/*
 * Shortcut handling that claims URLs and raises weblink activation, plus an app launcher.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IShortcutHandler
{
    event WeblinkActivatedDelegate WeblinkActivated;

    bool HandleUrl(string uri);
}

public interface IAppLauncher
{
    void Launch(string uri, string source);
}
