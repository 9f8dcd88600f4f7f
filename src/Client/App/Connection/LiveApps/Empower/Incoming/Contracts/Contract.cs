namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Every contract is also the answer to its call: Error stays null when the call did its job.
/// Passwords and pins that the UI hands over are never sent back.
/// </summary>
public abstract class Contract
{
    public string? Error { get; set; }
}

public class EmptyContract : Contract
{
}
