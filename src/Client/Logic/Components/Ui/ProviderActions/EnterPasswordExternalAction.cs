/*
 * A user action asking for an external password. It carries remedy properties and a fixed Name.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordExternalAction : UserAction
{
    public EnterPasswordExternalAction(string id, string message, RemedyProperties remedyProperties, string groupId,
        string name) : base(id, message, null, groupId, false)
    {
        RemedyProperties = remedyProperties;
        Name = name;
    }

    public RemedyProperties RemedyProperties { get; }

    public string Name { get; }

    public override string Type => "enterPasswordExternal";
}
