using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Username and password login. The password stays with the provider after a login when the user
    /// asked to be remembered, so the next login can use it without asking.
    /// </summary>
    public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
    {
        private readonly CredentialProvider _provider;

        public ConnectCredentialsLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, AppSettings appSettings)
            : base(actionCenter, controllerLoginApi, loginData, appSettings, DisplayMessages.InvalidPassword)
        {
            _provider = (CredentialProvider)loginData.IdentityProvider;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return allowAutoLogin && AppSettings.KeepCredentials && HasStoredCredentials();
        }

        protected override void DefaultActionData(CredentialsLoginAction action)
        {
            action.Username = _provider.Credentials.Username;
            action.RememberMe = AppSettings.KeepCredentials;
            action.UseStoredCredentials = HasStoredCredentials();
        }

        protected override async Task HandleInputAsync(CredentialsLoginAction action)
        {
            if (!action.UseStoredCredentials)
            {
                _provider.Credentials.Username = action.Username;
                _provider.Credentials.Password = action.Password?.ToUnsecureString();
            }

            await LoginAndFinishAsync(() =>
            {
                if (!action.RememberMe)
                {
                    action.Password = null;
                }
            }, e => ShowError(action, e));
        }

        protected override void HandleCancel(CredentialsLoginAction action)
        {
            RequestNewInput(action);
        }

        protected override void RemoveErrorMessages(CredentialsLoginAction action)
        {
        }

        private bool HasStoredCredentials() =>
            !string.IsNullOrEmpty(_provider.Credentials.Username) && !string.IsNullOrEmpty(_provider.Credentials.Password);

        private void ShowError(CredentialsLoginAction action, ErrorMessageException e)
        {
            // A refused password is not kept for the next attempt.
            _provider.Credentials.Password = null;
            action.UseStoredCredentials = false;
            action.ErrorMessage = e.ErrorMessage;
            RequestNewInput(action);
        }
    }
}
