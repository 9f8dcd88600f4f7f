using Shared.Client.App.Interfaces;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CredentialsLoginAction : AuthenticationLoginAction
{
    public string Username { get; set; }
    public SecureBytes Password { get; set; }

    /// <summary>
    /// Fills in the stored credentials and submits. Missing credentials leave the username and
    /// password null, and the action is still submitted.
    /// </summary>
    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        var credentials = configurationManager.GetCredentials();
        Username = credentials?.Username;
        Password = credentials?.SecurePassword?.Clone();
        RememberMe = true; // If stored you have already remembered, override web state that may have been unchecked.
        // Stored credentials are now loaded into the action, so the flag is cleared.
        UseStoredCredentials = false;
        Submit();
    }
}
