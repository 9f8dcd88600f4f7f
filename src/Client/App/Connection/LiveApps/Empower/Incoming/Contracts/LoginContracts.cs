/*
 * Defines the login contracts. The secret fields carry [JsonIgnore], which System.Text.Json
 * honours both when writing and when reading, so passwords and PINs never pass through its
 * serialization.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCredentialsContract : Contract
{
    public string Username { get; set; }
    [JsonIgnore]
    public string Password { get; set; }
    public bool RememberMe { get; set; }
    public bool UseStoredCredentials { get; set; }
}

public class LoginSamlContract : Contract
{
    public bool SwitchUser { get; set; }
    public Guid? LiveAppInstance { get; set; }
}

public class LoginCertificateContract : Contract
{
    public string Thumbprint { get; set; }
    [JsonIgnore]
    public string Pin { get; set; }
    /// <summary>
    /// When true, the PIN logic cancels and does not read Pin.
    /// </summary>
    public bool CancelPin { get; set; }
    public bool Refresh { get; set; }
}

public class LoginMfaCodeContract : Contract
{
    [JsonIgnore]
    public string Pin { get; set; }
}
