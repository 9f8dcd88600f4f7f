namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Where a login stands after a handler round: Setup (handler dropped), Login (ask again),
/// LoggingIn (signed in), NeedsProcessing (input arrived, run the next round) and OnBoardingOtp
/// (a second factor must be enrolled or entered).
/// </summary>
public enum LoginState
{
    Setup,
    Login,
    LoggingIn,
    NeedsProcessing,
    OnBoardingOtp
}
