/*
 * Base for authentication logins that adds flags for remembering the user, using stored
 * credentials and auto-login in progress.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
{
    public bool RememberMe { get; set; }
    public bool UseStoredCredentials { get; set; }
    public bool AutoLoginOngoing { get; set; }
}
