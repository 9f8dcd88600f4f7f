/*
 * Carries one answer to an enter-password or reason remedy to the remedy handler: the remedy's
 * properties plus the proof the prompt produced, which is a password or reason text, a SAML token,
 * an ID token or certificate-signed data.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

public class EnterPasswordInfo
{
    public RemedyProperties RemedyProperties { get; set; }
    public string? SamlToken { get; set; }
    public string? IdToken { get; set; }
    public SignedData? SignedData { get; set; }
    public string? Password { get; set; }

    /// <summary>
    /// Reports only whether each token is present and prints the password as none or ***, so the
    /// text never holds a secret.
    /// </summary>
    public override string ToString() =>
        $"{RemedyProperties}, SAML: {!string.IsNullOrEmpty(SamlToken)}, IdToken: {!string.IsNullOrEmpty(IdToken)}, " +
        $"SignedData: {SignedData != null}, Password: {(string.IsNullOrEmpty(Password) ? "none" : "***")}";
}
