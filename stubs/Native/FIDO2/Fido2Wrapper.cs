// Stand-in for the native FIDO2 shim library: its log hook, which sends the shim's own lines to the
// callback the client set, up to the level it asked for; and a software authenticator (a device)
// that makes one P-256 credential per relying party and signs challenges with it. Its PIN is the
// device setting FIDO2_PIN (environment); without it no PIN is asked.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public delegate void LogCallback(string text);

    /// <summary>
    /// Level0 logs errors only, Level1 adds device events, Level2 details, Level3 every message.
    /// </summary>
    public enum Fido2ShimLogLevel
    {
        Level0,
        Level1,
        Level2,
        Level3
    }

    public enum Fido2Result
    {
        Ok,
        PinRequired,
        PinInvalid,
        NoCredential
    }

    private static readonly ShimLog ShimLog = new();
    private static readonly ConcurrentDictionary<string, (string Id, ECDsa Key)> Credentials = new();

    /// <summary>
    /// Registers a new credential for the relying party and returns the attestation: JSON with the
    /// credential id, its public key (SPKI, base64) and the signature of the challenge.
    /// </summary>
    public static Fido2Result shim_fido2_make_credential(string rpId, string challenge, string pin, out string attestation)
    {
        attestation = null;
        var result = CheckPin(pin);
        if (result != Fido2Result.Ok) return result;
        var credential = (Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), ECDsa.Create(ECCurve.NamedCurves.nistP256));
        Credentials[rpId] = credential;
        Write(Fido2ShimLogLevel.Level1, $"credential made for '{rpId}'");
        attestation = Sign(rpId, challenge, credential, Convert.ToBase64String(credential.Item2.ExportSubjectPublicKeyInfo()));
        return Fido2Result.Ok;
    }

    /// <summary>
    /// Signs the challenge with the relying party's credential: JSON with the credential id and the
    /// signature of SHA-256(rpId '|' challenge).
    /// </summary>
    public static Fido2Result shim_fido2_get_assertion(string rpId, string challenge, string pin, out string assertion)
    {
        assertion = null;
        var result = CheckPin(pin);
        if (result != Fido2Result.Ok) return result;
        if (!Credentials.TryGetValue(rpId, out var credential)) return Fido2Result.NoCredential;
        Write(Fido2ShimLogLevel.Level1, $"assertion for '{rpId}'");
        assertion = Sign(rpId, challenge, credential, null);
        return Fido2Result.Ok;
    }

    private static Fido2Result CheckPin(string pin)
    {
        var devicePin = Environment.GetEnvironmentVariable("FIDO2_PIN");
        if (string.IsNullOrEmpty(devicePin)) return Fido2Result.Ok;
        if (string.IsNullOrEmpty(pin)) return Fido2Result.PinRequired;
        return pin == devicePin ? Fido2Result.Ok : Fido2Result.PinInvalid;
    }

    private static string Sign(string rpId, string challenge, (string Id, ECDsa Key) credential, string publicKey)
    {
        var signature = credential.Key.SignData(Encoding.UTF8.GetBytes($"{rpId}|{challenge}"), HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["credentialId"] = credential.Id, ["publicKey"] = publicKey, ["signature"] = Convert.ToBase64String(signature)
        });
    }

    public static void shim_fido2_set_log_callback(LogCallback cb, Fido2ShimLogLevel level)
    {
        ShimLog.Set(cb == null ? null : cb.Invoke, (int)level);
        Write(Fido2ShimLogLevel.Level2, $"log level {level}");
    }

    private static void Write(Fido2ShimLogLevel level, string text) => ShimLog.Write((int)level, text);
}
