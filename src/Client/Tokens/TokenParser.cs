/*
 * Turns controller JWTs into the token types. Every path splits the token into its three
 * dot-separated parts, Base64url-decodes the middle part into a JSON object and reads claims from
 * it. Only ParseJwt checks a signature; claims and entitlement tokens are read without one.
 * CreateDeviceClaimsToken works the other way and builds an unsigned token. DecodePayload,
 * ReadTime and Deserialize turn JSON, Base64 and time errors into FormatException, so malformed
 * input reaches callers as a single exception type.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// Reads the JWTs of the controller. Malformed Base64 or JSON gives FormatException, a signature
/// that does not verify gives CryptographicException, a token without the claims it needs gives
/// InvalidClaimsTokenException.
/// </summary>
public static class TokenParser
{
    public static ClaimsToken ParseClaimsToken(string jwt)
    {
        // A null jwt throws InvalidClaimsTokenException before any decoding. An empty string
        // instead fails in Split with FormatException.
        var payload = DecodePayload(jwt ?? throw new InvalidClaimsTokenException("No claims token."));
        // Only a missing or JSON-null jti gives InvalidClaimsTokenException. A jti that is present
        // but not a string makes the cast throw InvalidOperationException.
        var tokenId = (string?)payload["jti"] ?? throw new InvalidClaimsTokenException("The claims token has no id.");
        return new ClaimsToken(jwt, new ClaimsTokenInfo
        {
            TokenId = tokenId,
            Username = (string?)payload["username"],
            DistinguishedName = (string?)payload["distinguishedName"],
            Expiration = ReadTime(payload, "exp"),
            NotBefore = ReadTime(payload, "nbf"),
        });
    }

    /// <summary>
    /// Verifies the RS256 signature with the public key (PEM) and reads the payload into T; the
    /// "exp" claim fills its Expiration.
    /// </summary>
    public static T ParseJwt<T>(string jwt, string publicKeyPem)
    {
        // Splitting first means a token without exactly three parts fails before any key is
        // loaded.
        var parts = Split(jwt);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        // The signature covers the ASCII text "header.payload" exactly as it was received, not
        // re-encoded. It is checked as RS256, which is PKCS#1 v1.5 padding with SHA-256.
        if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64UrlDecode(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("The signature of the token does not verify.");
        }

        // The payload is decoded only after the signature has verified.
        var payload = DecodePayload(jwt);
        if (ReadTime(payload, "exp") is { } expiration)
        {
            // Adds the expiry as a DateTime under the key Expiration, next to the unchanged exp,
            // so T can read it as a date.
            payload["Expiration"] = expiration;
        }

        return Deserialize<T>(payload);
    }

    /// <summary>
    /// The device claims as an unsigned token: the device makes it, so nobody vouches for it.
    /// </summary>
    public static string? CreateDeviceClaimsToken(DeviceClaimsToken? deviceClaimsToken)
    {
        if (deviceClaimsToken == null)
        {
            return null;
        }

        // With alg "none" the token has no signature. Its third part is empty, so the result ends
        // with a bare dot after the payload.
        var header = Base64UrlEncode(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}"));
        var payload = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(deviceClaimsToken.Claims, Serializer.Options));
        return header + "." + payload + ".";
    }

    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract contract)
    {
        // Every entitlement token is parsed, and one malformed token throws and stops the whole
        // result. A null or empty claims token gives a null ClaimsToken rather than an exception.
        return new AuthorizationData
        {
            Tokens = contract.EntitlementTokens.Select(ParseEntitlementToken).ToList(),
            ClaimsToken = string.IsNullOrEmpty(contract.ClaimsToken) ? null : ParseClaimsToken(contract.ClaimsToken),
            SiteEntitlements = contract.SiteEntitlements,
            RingfenceRules = contract.RingfenceRules,
            ProxyAutoConfigUrl = contract.ProxyAutoConfigUrl,
            ProxyAutoConfigPersist = contract.ProxyAutoConfigPersist,
            TrustedNetworkCheckDnsSuffix = contract.TrustedNetworkCheckDnsSuffix,
            ClientSettings = contract.ClientSettings,
            ProfileSettings = contract.ProfileSettings,
            HelpUrl = contract.HelpUrl,
            MessageOfTheDay = contract.MessageOfTheDay,
        };
    }

    private static EntitlementToken ParseEntitlementToken(string jwt)
    {
        var payload = DecodePayload(jwt);
        // A missing or JSON-null site claim throws InvalidClaimsTokenException. No signature is
        // checked on this path.
        var site = payload["site"] ?? throw new InvalidClaimsTokenException("The entitlement token names no site.");
        var info = new EntitlementTokenInfo
        {
            TokenId = (string?)payload["jti"] ?? throw new InvalidClaimsTokenException("The entitlement token has no id."),
            ExpirationTime = ReadTime(payload, "exp"),
            AllocatedIpv4 = (string?)payload["allocatedIpv4"],
            AllocatedIpv6 = (string?)payload["allocatedIpv6"],
        };
        return new EntitlementToken(jwt, info, Deserialize<SiteInfo>(site));
    }

    private static T Deserialize<T>(JsonNode node)
    {
        try
        {
            // A payload that deserializes to null, such as a literal JSON null, becomes
            // FormatException just like invalid JSON.
            return node.Deserialize<T>(Serializer.Options) ?? throw new FormatException("The token payload is empty.");
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }

    private static DateTime? ReadTime(JsonObject payload, string name)
    {
        try
        {
            // Unix seconds become UTC, so a value of 60 gives one minute after the epoch. A
            // missing or null claim gives null. A value that is not a whole number, or that lies
            // outside the DateTimeOffset range, throws; both errors are rethrown below as
            // FormatException.
            return payload[name] is { } value ? DateTimeOffset.FromUnixTimeSeconds((long)value).UtcDateTime : null;
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentOutOfRangeException)
        {
            throw new FormatException($"The claim '{name}' is not a time.", e);
        }
    }

    private static JsonObject DecodePayload(string jwt)
    {
        try
        {
            // Only the middle part is read. Invalid Base64 throws FormatException from Convert,
            // and invalid JSON is rethrown as FormatException. Valid JSON that is not an object,
            // such as an array or a number, also gives FormatException.
            return JsonNode.Parse(Base64UrlDecode(Split(jwt)[1])) as JsonObject
                   ?? throw new FormatException("The token payload is not a JSON object.");
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }

    private static string[] Split(string jwt)
    {
        var parts = jwt.Split('.');
        // Only the dots are counted: "a.b.c" passes, while "a.b" and "a.b.c.d" fail. Empty parts
        // are not rejected here.
        return parts.Length == 3 ? parts : throw new FormatException("A token has three parts.");
    }

    /// <summary>
    /// Base64url without padding: "+" becomes "-", "/" becomes "_", and trailing "=" signs are
    /// dropped.
    /// </summary>
    public static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Base64UrlDecode(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        // Pads back to a multiple of four. A 10-character text gets (4 - 10 % 4) % 4 = 2 "="
        // signs, and a 12-character one gets none. A length with remainder 1 gets three signs, and
        // FromBase64String still rejects it.
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
