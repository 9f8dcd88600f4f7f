using System.Security;

namespace Shared.Client.Tokens;

/// <summary>
/// A client certificate offered for login, identified by its thumbprint, with the PIN cached for
/// it when pin caching is on.
/// </summary>
public class SecureCertificate
{
    public SecureCertificate(string id, string subject)
    {
        Id = id;
        Subject = subject;
    }

    public string Id { get; }
    public string Subject { get; }
    public SecureString CachedPin { get; set; }

    public void RemoveCertificatePin()
    {
        CachedPin?.Dispose();
        CachedPin = null;
    }
}
