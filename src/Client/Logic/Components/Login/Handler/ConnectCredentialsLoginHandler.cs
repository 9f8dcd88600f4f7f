/*
 * Handles the credentials login screen on top of the shared login loop, with the provider's
 * Credentials object as the one place that holds the username and password. Stored credentials are
 * JSON in the secure storage, keyed by controller host and provider name. Loading copies them into
 * the provider, and a missing entry means nothing is kept. A refused password clears both the
 * provider's password and the stored entry.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Username and password login. When the user asked to be remembered and keeps credentials, a
    /// login keeps them in the secure storage, from which the next login starts without asking.
    /// </summary>
    public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
    {
        private readonly CredentialProvider _provider;
        private readonly ISecureStorage _secureStorage;

        public ConnectCredentialsLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, AppSettings appSettings, ISecureStorage secureStorage)
            : base(actionCenter, controllerLoginApi, loginData, appSettings, DisplayMessages.InvalidPassword)
        {
            _provider = (CredentialProvider)loginData.IdentityProvider;
            _secureStorage = secureStorage;
            // Loading here fills the provider before the first screen, so DefaultActionData can
            // show the stored username.
            LoadStoredCredentials();
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // All three must hold: the caller allows auto-login, the setting is on, and an entry
            // is actually stored for this host and provider.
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
            // Typed values replace the provider's credentials. Otherwise the stored ones are
            // loaded again, and if the entry has gone, the provider keeps what it already holds.
            if (!action.UseStoredCredentials)
            {
                _provider.Credentials.Username = action.Username;
                _provider.Credentials.Password = action.Password?.ToUnsecureString();
            }
            else
            {
                LoadStoredCredentials();
            }

            await LoginAndFinishAsync(() =>
            {
                // The first callback writes to storage. Without Remember me the typed password is
                // dropped from the action. Credentials are stored only when both Remember me and
                // KeepCredentials are on, and null is stored otherwise; for example, Remember me
                // with the setting off stores null.
                if (!action.RememberMe)
                {
                    action.Password = null;
                }

                StoreCredentials(action.RememberMe && AppSettings.KeepCredentials ? Serializer.ToJson(_provider.Credentials) : null);
            }, e => ShowError(action, e));
        }

        protected override void HandleCancel(CredentialsLoginAction action)
        {
            RequestNewInput(action);
        }

        protected override void RemoveErrorMessages(CredentialsLoginAction action)
        {
        }

        private void StoreCredentials(string? credentialsJson) =>
            _secureStorage.StoreCredentials(LoginData.ControllerUrl.Url.Host, _provider.Name, credentialsJson);

        private void LoadStoredCredentials()
        {
            if (_secureStorage.FetchCredentials(LoginData.ControllerUrl.Url.Host, _provider.Name) is { } kept)
            {
                // Both fields are overwritten together, so a stored entry without a password
                // leaves the provider with none.
                Credentials stored = Serializer.ToObject<Credentials>(kept);
                (_provider.Credentials.Username, _provider.Credentials.Password) = (stored.Username, stored.Password);
            }
        }

        private bool HasStoredCredentials() =>
            _secureStorage.FetchCredentials(LoginData.ControllerUrl.Url.Host, _provider.Name) != null;

        private void ShowError(CredentialsLoginAction action, ErrorMessageException e)
        {
            // A refused password is not kept for the next attempt.
            if (e.ErrorMessage.Message == DisplayMessages.InvalidPassword)
            {
                _provider.Credentials.Password = null;
                StoreCredentials(null);
                action.UseStoredCredentials = false;
            }

            action.ErrorMessage = e.ErrorMessage;
            RequestNewInput(action);
        }
    }
}
