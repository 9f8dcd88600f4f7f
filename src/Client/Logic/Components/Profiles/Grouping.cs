namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Profiles with the same group name share one selection: a session is picked among them by
/// weight, and weight 0 marks the fallback.
/// </summary>
public class Grouping
{
    public string Name { get; set; }
    public int Weight { get; set; }
}
