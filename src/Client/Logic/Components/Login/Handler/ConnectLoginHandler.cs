using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// A login handler that signs in at the controller of its profile.
/// </summary>
public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
{
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly AuthenticationDisplayMessages _displayMessages;

    protected ConnectLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi,
        LoginData loginData, AppSettings appSettings, string authenticationFailedMessage) : base(actionCenter)
    {
        _controllerLoginApi = controllerLoginApi;
        _displayMessages = new AuthenticationDisplayMessages(authenticationFailedMessage);
        LoginData = loginData;
        AppSettings = appSettings;
    }

    protected LoginData LoginData { get; }

    protected AppSettings AppSettings { get; }

    protected ProviderNameObject FetchProviderDetails()
    {
        return _controllerLoginApi.GetProviderDetails(LoginData.IdentityProvider.Name) ??
               throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
    }

    protected Task LoginAsync()
    {
        return _controllerLoginApi.LoginAsync(LoginData, _displayMessages);
    }

    protected Task LoginWithOnBoardingOtpAsync(string otp, Func<bool> isCanceled)
    {
        return _controllerLoginApi.LoginWithOnBoardingOtpAsync(LoginData, otp, isCanceled);
    }

    protected IOtpSeed InitializeOnBoardingOtpSeed()
    {
        return _controllerLoginApi.InitializeOnBoardingOtpSeed();
    }

    /// <summary>
    /// The controller asks for a second factor: its seed is fetched and the login goes on with it.
    /// </summary>
    protected void StartOnBoardingOtp(OnBoardingOtpException otpException)
    {
        LoginData.OnBoardingOtpMessage = otpException.OtpMessage;
        LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
        Finish(LoginState.OnBoardingOtp);
    }
}
