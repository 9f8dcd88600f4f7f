/*
 * A user action asking for a credentials password, with remedy properties and a writable Password.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCredentialsAction : UserAction
{
    public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties, string groupId)
        : base(id, message, null, groupId, false)
    {
        RemedyProperties = remedyProperties;
    }

    public RemedyProperties RemedyProperties { get; }

    public string Password { get; set; }

    public override string ToString()
    {
        // A null or empty password is printed as it is. Any other value becomes "***", so the text
        // never holds a real password.
        return $"{nameof(RemedyProperties)}: {RemedyProperties}, {nameof(Message)}: {Message}, {nameof(Password)}: {(string.IsNullOrEmpty(Password) ? Password : "***")}";
    }

    public override string Type => "enterPasswordCredentials";
}
