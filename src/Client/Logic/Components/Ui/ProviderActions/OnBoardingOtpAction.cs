/*
 * State of one-time-password onboarding: secret, barcode, push and FIDO2 flags, entered values and
 * an extra error.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class OnBoardingOtpAction : OnboardingLoginAction
{
    public string Message { get; set; }
    public string Secret { get; set; }
    public string Barcode { get; set; }
    public string OtpAuthUrl { get; set; }
    public string InputType { get; set; }
    /** Push method is used. **/
    public bool Push { get; set; }
    /** FIDO2 is used. **/
    public bool FIDO2 { get; set; }
    /** FIDO2 PIN required **/
    public bool FIDO2PinRequired { get; set; }
    public bool NotSupported { get; set; }
    public bool WaitingPush { get; set; }
    public ErrorMessage ExtraErrorMessage { get; set; }
    public string Otp { get; set; }
    public string Fido2Pin { get; set; }

    /// <summary>
    /// While NotSupported is true, both the base error and ExtraErrorMessage stay in place.
    /// Otherwise both are cleared, so the not-supported notice survives any clearing.
    /// </summary>
    public override void RemoveErrorMessage()
    {
        if (NotSupported)
        {
            return;
        }

        base.RemoveErrorMessage();
        ExtraErrorMessage = null;
    }
}
