/*
 * One OTP answer as sent for validation: the answer text plus the flags and values taken from the
 * seed that produced it. ToString leaves the Otp itself out.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

public class OtpRequestInformation
{
    public RemedyProperties RemedyProperties { get; set; }
    public string Otp { get; set; }
    public string? State { get; set; }
    public bool SendPassword { get; set; }
    public bool Push { get; set; }
    public bool FIDO2 { get; set; }
    /// <summary>
    /// Zero when the seed carries no timeout.
    /// </summary>
    public int Timeout { get; set; }

    public override string ToString() =>
        $"{RemedyProperties}, Push: {Push}, FIDO2: {FIDO2}, SendPassword: {SendPassword}, State: {State}, Timeout: {Timeout}";
}
