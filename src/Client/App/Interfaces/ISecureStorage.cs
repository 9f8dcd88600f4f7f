/*
 * Contract for the secret store, keyed by host, storage name or provider name depending on the
 * kind of secret. Store methods that take a nullable value accept null. SaveFromBlob replaces the
 * whole store from its serialized form, Wipe empties it, and OnReload signals that the content was
 * replaced.
 */
namespace Shared.Client.App.Interfaces;

/// <summary>
/// Secrets kept per controller and user: CA certificates, VPN credentials, on-boarding cookies,
/// OIDC refresh tokens, kept login credentials.
/// </summary>
public interface ISecureStorage
{
    event Action? OnReload;

    string? FetchCaCertificate(string host, bool throwIfNotStoredInSystem);
    void StoreCaCertificate(string host, string? caCertificate);
    string? FetchNextCaCertificate(string host);
    void StoreNextCaCertificate(string host, string? caCertificate);
    /// <summary>
    /// Takes the previous and next prefixes so that secrets stored under the old CA's prefix can be
    /// moved with it.
    /// </summary>
    void MigrateNextCaCertificate(string host, string previousPrefix, string nextPrefix);
    string? FetchOnBoardingCookie(string key);
    void StoreOnBoardingCookie(string key, string? cookie);
    string? FetchClientCertificate(string storageName);
    void StoreClientCertificate(string storageName, string certificate);
    void RemoveClientCertificate(string storageName);
    string? FetchOidcRefreshToken(string providerName);
    void StoreOidcRefreshToken(string providerName, string? refreshTokenJson);
    void RemoveOidcRefreshToken(string providerName);
    string? FetchCredentials(string host, string providerName);
    void StoreCredentials(string host, string providerName, string? credentialsJson);
    void SaveFromBlob(string? blob);
    void Wipe();
}
