/*
 * Holds the state of one login attempt, passed from handler to handler in turn, and the failure
 * text given to the controller login API.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// One login: where and with which provider, and what the controller handed back with it.
/// </summary>
public class LoginData
{
    public IdentityProvider IdentityProvider { get; }
    public ControllerUrl ControllerUrl { get; }
    /// <summary>
    /// Gathered during login; the session consumes each one after signing in.
    /// </summary>
    public List<Consumable> Consumables { get; } = new();
    public bool? ForceKeepMeSignedIn { get; set; }
    /// <summary>
    /// Set when the controller asks for an on-boarding code, and read by the handler that then asks
    /// the user for it.
    /// </summary>
    public IOtpSeed? OnBoardingOtpSeed { get; set; }
    public string? OnBoardingOtpMessage { get; set; }

    public LoginData(IdentityProvider identityProvider, ControllerUrl controllerUrl)
    {
        IdentityProvider = identityProvider;
        ControllerUrl = controllerUrl;
    }
}

public class AuthenticationDisplayMessages
{
    public string AuthenticationFailed { get; }

    public AuthenticationDisplayMessages(string authenticationFailed)
    {
        AuthenticationFailed = authenticationFailed;
    }
}
