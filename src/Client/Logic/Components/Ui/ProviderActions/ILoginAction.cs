/*
 * A login prompt is a processing action that also carries authentication and logout error state,
 * plus user input and cancel events. IAuthenticationsAction adds remember-me, stored-credential
 * and auto-login flags.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface ILoginAction : IProcessingAction
{
    bool GoToLogin { get; }
    bool Authenticating { get; set; }
    ErrorMessage LogoutErrorMessage { get; set; }
    event System.Action OnUserInput;
    event System.Action OnCancel;
    void SubmitWithLinks(bool goToLogin = false);
    void Cancel();
    void RemoveErrorMessage();
}

public interface IAuthenticationsAction
{
    bool RememberMe { get; set; }
    bool UseStoredCredentials { get; set; }
    bool AutoLoginOngoing { get; set; }
}
