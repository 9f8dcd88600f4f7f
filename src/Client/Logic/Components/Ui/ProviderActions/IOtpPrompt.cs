namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// What a second-factor prompt shows of the seed and what the user answers in it.
/// </summary>
public interface IOtpPrompt
{
    string Secret { get; set; }
    string Barcode { get; set; }
    string OtpAuthUrl { get; set; }
    string InputType { get; set; }
    bool Push { get; set; }
    bool FIDO2 { get; set; }
    bool FIDO2PinRequired { get; set; }
    bool WaitingPush { get; set; }
    string Otp { get; set; }
    string Fido2Pin { get; set; }
}
