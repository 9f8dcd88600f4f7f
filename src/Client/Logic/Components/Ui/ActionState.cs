/*
 * The states an action passes through, from creation and UI activation to finish.
 */
namespace Shared.Client.Logic.Components.Ui;

public enum ActionState
{
    Created,
    WaitingForInput,
    Submitted,
    Cancelled,
    Activated,
    Deactivated,
    Finished
}
