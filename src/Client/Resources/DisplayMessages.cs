/*
 * Fixed English texts that the client shows to the user for errors, questions and notices. Callers
 * use them unchanged, for example as the text of an ErrorMessageException.
 */
namespace Shared.Client.Resources
{
    /// <summary>
    /// Messages that the UI shows to the user.
    /// </summary>
    public static class DisplayMessages
    {
        public const string ApiIncompatibleError = "This client is not compatible with the controller. Please update the client.";
        public const string CertificateFailed = "Login with the certificate failed.";
        public const string ControllerConnectionError = "Could not connect to the controller. Please check your network connection.";
        public const string IdleTimeout = "You were logged out because the connection was idle.";
        public const string InternalError = "An internal error occurred.";
        public const string InvalidCertificateError = "The controller's certificate is not valid.";
        public const string InvalidClaimsToken = "The session is no longer valid. Please log in again.";
        public const string InvalidControllerUrl = "The URL is not a valid controller URL.";
        /// <summary>
        /// Thrown by the OIDC and SAML handlers when the provider lacks the URLs they need.
        /// </summary>
        public const string InvalidIdentityProvider = "The identity provider is not valid.";
        public const string InvalidPassword = "Invalid username or password.";
        public const string LicenseError = "The controller has no valid license. Please contact your administrator.";
        public const string LoginFailed = "Login failed.";
        public const string NoEntitlementToken = "You have no entitlements. Please contact your administrator.";
        public const string NotAController = "The address does not belong to a controller.";
        public const string OtpFailed = "The one-time password was not accepted.";
        public const string OtpCheckFailed = "The one-time password could not be checked.";
        public const string PushFailed = "The push confirmation was not accepted.";
        public const string Fido2Failed = "The security key confirmation was not accepted.";
        public const string OnBoardingFailedError = "Setting up the second factor failed.";
        public const string PleaseContactYourAdministrator = "Please contact your administrator.";
        /// <summary>
        /// A question, unlike the other texts.
        /// </summary>
        public const string ProfileConfigurationUpdate = "Your administrator changed your profiles. Apply the changes now?";
        public const string ProcessFailedToStart = "The program could not be started.";
        public const string ProfilesControlledByAdmin = "Profiles are managed by your administrator.";
        /// <summary>
        /// Also used by the OIDC handler when the callback's state does not match or the code is
        /// missing.
        /// </summary>
        public const string SamlFailed = "Sign-in with the identity provider failed.";
    }
}
