using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// One UI call: fills its contract from the work it does through the status provider.
/// </summary>
public abstract class ContractLogicBase<T>(T contract) where T : Contract
{
    public T Contract { get; } = contract;

    public abstract void Execute(StatusProvider statusProvider);

    /// <summary>
    /// The pending action of the given kind, or null with the contract's error set.
    /// </summary>
    protected TAction Pending<TAction>(StatusProvider statusProvider) where TAction : class, IAction
    {
        var action = statusProvider.GetPendingConsumerActions().OfType<TAction>().FirstOrDefault();
        if (action == null)
        {
            Contract.Error = $"No pending {typeof(TAction).Name}";
        }
        return action;
    }

    /// <summary>
    /// The pending user action with this id and of the given kind, or null with the contract's
    /// error set.
    /// </summary>
    protected TAction Pending<TAction>(StatusProvider statusProvider, string id) where TAction : class, IUserAction
    {
        var action = statusProvider.GetUserActionFromId(id) as TAction;
        if (action == null)
        {
            Contract.Error = $"No pending {typeof(TAction).Name} with id '{id}'";
        }
        return action;
    }
}
