using Shared.Cryptography;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Credentials stored for unattended (service or pre-logon) login.
/// </summary>
public interface IConfiguratorManager
{
    StoredCredentials GetCredentials();
}

public class StoredCredentials
{
    public string Username { get; init; }
    public SecureBytes SecurePassword { get; init; }
}
