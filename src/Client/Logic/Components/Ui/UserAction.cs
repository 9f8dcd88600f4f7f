/*
 * Adds identity and display text to Action. Activate and Deactivate move its state and raise
 * OnStateChange like any other state change.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A prompt the UI addresses by Id and answers by activating or deactivating it.
/// </summary>
public abstract class UserAction : Action, IUserAction
{
    protected UserAction(string id, string message, string title, string groupId, bool dismissable)
    {
        Id = id;
        Message = message;
        Title = title;
        Dismissable = dismissable;
        // A null group id leaves GroupIds empty; otherwise the list starts with that one entry.
        if (groupId != null)
        {
            GroupIds.Add(groupId);
        }
    }

    public string Id { get; }
    public string Message { get; }
    public string Title { get; }
    public bool Dismissable { get; }
    public bool NotSupported { get; set; }
    /// <summary>
    /// Each concrete action names its own type for the UI.
    /// </summary>
    public abstract string Type { get; }

    public void Activate()
    {
        SetState(ActionState.Activated);
    }

    public void Deactivate()
    {
        SetState(ActionState.Deactivated);
    }
}
