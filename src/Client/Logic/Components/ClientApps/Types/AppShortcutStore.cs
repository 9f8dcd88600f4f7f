using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts (id and launch URL) known to the current session.
/// </summary>
public class AppShortcutStore
{
    public Dictionary<string, string> Shortcuts { get; } = new();

    public void Clear()
    {
        Shortcuts.Clear();
    }

    public override string ToString()
    {
        return string.Join(", ", Shortcuts.Select(shortcut => $"{shortcut.Key}: {shortcut.Value}"));
    }
}
