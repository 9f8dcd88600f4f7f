using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks for the reason the user gives for accessing a resource; sent as the claim value.
/// </summary>
public class ReasonAction : UserAction
{
    public ReasonAction(string id, string message, RemedyProperties remedyProperties, string groupId)
        : base(id, message, null, groupId, false)
    {
        RemedyProperties = remedyProperties;
    }

    public RemedyProperties RemedyProperties { get; }

    public string Reason { get; set; }

    public override string Type => "reason";
}
