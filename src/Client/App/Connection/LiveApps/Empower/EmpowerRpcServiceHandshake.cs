using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// Base of the UI's RPC target: holds the status provider that every call works through. Public
/// methods here would join the wire contract, so it has none.
/// </summary>
public abstract class EmpowerRpcServiceHandshake(StatusProvider statusProvider)
{
    protected StatusProvider StatusProvider { get; } = statusProvider;
}
