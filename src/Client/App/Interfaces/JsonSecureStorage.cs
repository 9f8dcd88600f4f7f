/*
 * Keeps every secret as one string in a single dictionary keyed by a kind prefix plus a name;
 * StoreCredentials("host1", "prov", json) uses the key "credentials/host1/prov". Each change
 * writes the whole dictionary out as JSON: to the file when a data folder was given, otherwise
 * through OnBlobChanged. Every access takes the same lock.
 */
using Shared.Utility.Json;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Secure storage as one JSON file of named secrets in the data folder; without a folder (web
/// mode) it lives in the blob that the UI keeps and hands back.
/// </summary>
public class JsonSecureStorage : ISecureStorage
{
    private const string Ca = "ca/", NextCa = "next-ca/", Cookie = "cookie/", ClientCertificate = "client-certificate/", Oidc = "oidc/", Credentials = "credentials/";
    private readonly string? _filePath;
    private Dictionary<string, string> _entries = new();
    private readonly object _lock = new();

    public event Action? OnReload;

    /// <summary>Web mode: the new blob after each change, for the UI to keep.</summary>
    public event Action<string>? OnBlobChanged;

    public JsonSecureStorage(string? dataFolder)
    {
        _filePath = dataFolder == null ? null : Path.Combine(dataFolder, "secure-storage.json");
        if (_filePath != null && File.Exists(_filePath))
        {
            // A file that deserializes to null leaves an empty store; without a folder the store
            // starts empty until SaveFromBlob fills it.
            _entries = Serializer.ToObject<Dictionary<string, string>>(File.ReadAllText(_filePath)) ?? new();
        }
    }

    private string? Fetch(string key)
    {
        lock (_lock)
        {
            return _entries.GetValueOrDefault(key);
        }
    }

    private void Store(string key, string? value)
    {
        lock (_lock)
        {
            // Null means delete, so storing null for a missing key leaves the entries unchanged
            // but still saves.
            if (value == null)
            {
                _entries.Remove(key);
            }
            else
            {
                _entries[key] = value;
            }

            // Saved inside the lock. ToBlob's nested lock on the same object works because Monitor
            // locks are re-entrant.
            Save();
        }
    }

    private void Save()
    {
        if (_filePath == null)
        {
            // In web mode the full blob goes to the listeners, which run while the lock is still
            // held.
            OnBlobChanged?.Invoke(ToBlob());
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, ToBlob());
    }

    public string? FetchCaCertificate(string host, bool throwIfNotStoredInSystem) => Fetch(Ca + host);
    public void StoreCaCertificate(string host, string? caCertificate) => Store(Ca + host, caCertificate);
    public string? FetchNextCaCertificate(string host) => Fetch(NextCa + host);
    public void StoreNextCaCertificate(string host, string? caCertificate) => Store(NextCa + host, caCertificate);

    /// <summary>
    /// The next CA becomes the CA, and the on-boarding cookies move to the next CA's prefix.
    /// </summary>
    public void MigrateNextCaCertificate(string host, string previousPrefix, string nextPrefix)
    {
        lock (_lock)
        {
            // With no next CA the current CA stays unchanged, and the cookies are still moved.
            if (_entries.Remove(NextCa + host, out var next))
            {
                _entries[Ca + host] = next;
            }

            // ToList copies the matching keys first, because removing entries while enumerating
            // the dictionary's keys would throw.
            foreach (var key in _entries.Keys.Where(key => key.StartsWith(Cookie + previousPrefix)).ToList())
            {
                _entries.Remove(key, out var cookie);
                // The part after the old prefix is kept: with previousPrefix "p1/" and nextPrefix
                // "p2/", "cookie/p1/abc" becomes "cookie/p2/abc".
                _entries[Cookie + nextPrefix + key[(Cookie + previousPrefix).Length..]] = cookie!;
            }

            Save();
        }
    }

    public string? FetchOnBoardingCookie(string key) => Fetch(Cookie + key);
    public void StoreOnBoardingCookie(string key, string? cookie) => Store(Cookie + key, cookie);
    public string? FetchClientCertificate(string storageName) => Fetch(ClientCertificate + storageName);
    public void StoreClientCertificate(string storageName, string certificate) => Store(ClientCertificate + storageName, certificate);
    public void RemoveClientCertificate(string storageName) => Store(ClientCertificate + storageName, null);
    public string? FetchOidcRefreshToken(string providerName) => Fetch(Oidc + providerName);
    public void StoreOidcRefreshToken(string providerName, string? refreshTokenJson) => Store(Oidc + providerName, refreshTokenJson);
    public void RemoveOidcRefreshToken(string providerName) => Store(Oidc + providerName, null);
    public string? FetchCredentials(string host, string providerName) => Fetch(Credentials + host + "/" + providerName);
    public void StoreCredentials(string host, string providerName, string? credentialsJson) => Store(Credentials + host + "/" + providerName, credentialsJson);

    /// <summary>Replaces everything with what the blob holds and tells the listeners.</summary>
    public void SaveFromBlob(string? blob)
    {
        lock (_lock)
        {
            // A null or empty blob, or one that deserializes to null, gives an empty store.
            _entries = string.IsNullOrEmpty(blob) ? new() : Serializer.ToObject<Dictionary<string, string>>(blob) ?? new();
            // In web mode nothing is saved, so the blob just received is not sent back through
            // OnBlobChanged.
            if (_filePath != null)
            {
                Save();
            }
        }

        // Raised outside the lock, once the new entries are in place.
        OnReload?.Invoke();
    }

    private string ToBlob()
    {
        lock (_lock)
        {
            return Serializer.ToJson(_entries);
        }
    }

    public void Wipe()
    {
        lock (_lock)
        {
            _entries.Clear();
            if (_filePath != null)
            {
                // The file is deleted rather than written empty, and Wipe does not raise OnReload.
                File.Delete(_filePath);
            }
            else
            {
                // In web mode the now empty blob is sent, so the UI's copy is cleared too.
                OnBlobChanged?.Invoke(ToBlob());
            }
        }
    }
}
