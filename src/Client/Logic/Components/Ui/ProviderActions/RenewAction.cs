namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to sign in again so the claims token can be renewed. The kind of sign-in depends
/// on the identity provider; the answer fields are filled by the UI before activation.
/// </summary>
public class RenewAction : UserAction
{
    private const string FixedId = "token-renewal";

    public RenewAction(string type, string message, string providerName)
        : base(FixedId, message, null, null, false)
    {
        Type = type;
        ProviderName = providerName;
    }

    public string ProviderName { get; }
    public string Password { get; set; }
    public string Pin { get; set; }

    public override string Type { get; }
}
