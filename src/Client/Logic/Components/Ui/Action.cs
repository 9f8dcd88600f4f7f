/*
 * Base for user prompts. It holds group ids, error messages and a state, and moves the state
 * through SetState, which raises OnStateChange. Submit and Cancel set their state first and then
 * raise their own event.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// One prompt shown to the user. Its state changes are reported through OnStateChange; the
/// answer arrives through Submit (OnUserInput) or Cancel (OnCancel).
/// </summary>
public abstract class Action : IAction
{
    public event StateChangeDelegate OnStateChange;
    public event System.Action OnUserInput;
    public event System.Action OnCancel;

    public List<string> GroupIds { get; } = new();
    public ErrorMessage ErrorMessage { get; set; }
    public ErrorMessage LogoutErrorMessage { get; set; }
    public ActionState State { get; private set; } = ActionState.Created;

    /// <summary>
    /// State is set before the event is raised, so handlers read the new value.
    /// </summary>
    protected void SetState(ActionState state)
    {
        State = state;
        OnStateChange?.Invoke(state);
    }

    public void Submit()
    {
        SetState(ActionState.Submitted);
        OnUserInput?.Invoke();
    }

    public void Cancel()
    {
        SetState(ActionState.Cancelled);
        OnCancel?.Invoke();
    }

    /// <summary>
    /// Only ErrorMessage is cleared; LogoutErrorMessage stays.
    /// </summary>
    public virtual void RemoveErrorMessage()
    {
        ErrorMessage = null;
    }

    public virtual void WaitForUserInput()
    {
        SetState(ActionState.WaitingForInput);
    }

    public virtual void Finish()
    {
        SetState(ActionState.Finished);
    }
}
