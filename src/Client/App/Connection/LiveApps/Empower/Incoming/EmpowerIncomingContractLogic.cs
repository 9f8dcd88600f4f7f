using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Runs the UI's calls against the status provider. A contract logic answers with its filled
/// contract; an error meant for the user lands in the contract's Error instead of failing the call.
/// </summary>
public class EmpowerIncomingContractLogic(StatusProvider statusProvider)
{
    public object? ContractResponse<T>(ContractLogicBase<T> logic) where T : Contract
    {
        try
        {
            logic.Execute(statusProvider);
        }
        catch (ErrorMessageException e)
        {
            Log.Info($"{logic.GetType().Name}: {e.Message}");
            logic.Contract.Error = e.ErrorMessage.Message;
        }
        return logic.Contract;
    }

    /// <summary>
    /// Stored credentials are dropped unless the user chose to keep them; the user stays logged out
    /// until a UI asks for the automatic login again.
    /// </summary>
    public void Logout()
    {
        statusProvider.ShouldAutoLogin = false;
        statusProvider.Logout(!statusProvider.AppSettings.KeepCredentials);
    }

    public Task SuspendAsync()
    {
        return statusProvider.SuspendAsync();
    }

    public void Resume()
    {
        statusProvider.Resume();
    }

    public void Shutdown()
    {
        statusProvider.Shutdown();
    }
}
