using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// The controller asks for a second factor while the claims token is renewed. The callbacks tell
/// the controller logic how the prompt ended.
/// </summary>
public class RenewalMfaConsumable : Consumable
{
    public RenewalMfaConsumable(string otpMessage, Action<PostAuthenticationResponse> onNewClaimsToken,
        Action onMfaExpired, Action onLogout, Action onCollectiveFailover)
    {
        OtpMessage = otpMessage;
        OnNewClaimsToken = onNewClaimsToken;
        OnMfaExpired = onMfaExpired;
        OnLogout = onLogout;
        OnCollectiveFailover = onCollectiveFailover;
    }

    public string OtpMessage { get; }
    public Action<PostAuthenticationResponse> OnNewClaimsToken { get; }
    public Action OnMfaExpired { get; }
    public Action OnLogout { get; }
    public Action OnCollectiveFailover { get; }
}

/// <summary>
/// The claims token must be renewed with the user: OnRenewed is called once the user signed in
/// again, and may be called again after a failed attempt.
/// </summary>
public class TokenRenewalConsumable : Consumable
{
    public TokenRenewalConsumable(Action onRenewed)
    {
        OnRenewed = onRenewed;
    }

    public Action OnRenewed { get; }
}
