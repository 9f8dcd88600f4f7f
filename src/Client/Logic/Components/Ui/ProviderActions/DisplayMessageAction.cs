/*
 * A user action that only shows a message. It has no remedy, and ToString prints only the message
 * text.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class DisplayMessageAction : UserAction
{
    public DisplayMessageAction(string id, string message, string groupId)
        : base(id, message, null, groupId, false)
    {
    }

    public override string ToString()
    {
        return $"Message: {Message}";
    }

    public override string Type => "displayMessage";
}
