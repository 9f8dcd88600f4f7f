namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to apply the profile configuration pushed by the admin; activating it applies it.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    private const string FixedId = "profile-configuration-update";

    public ProfileConfigurationUpdateAction(string message, Func<Task> applyProfileConfiguration)
        : base(FixedId, message, null, null, true)
    {
        ApplyProfileConfiguration = applyProfileConfiguration;
    }

    public Func<Task> ApplyProfileConfiguration { get; }

    public override string Type => "profileConfigurationUpdate";
}
