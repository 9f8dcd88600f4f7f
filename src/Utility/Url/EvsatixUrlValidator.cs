/*
 * Checks evsatix URLs against strict limits on their length, the characters they contain and the
 * shape of the URI. Any exception raised while checking is logged and counts as a rejection.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Shared.Debug;

namespace Shared.Utility.Url;

/// <summary>
/// Validation for evsatix:// urls.
/// </summary>
public static class EvsatixUrlValidator
{
    private const int MaxUrlLength = 2048;
    private const int MaxPayloadLength = 2048;

    public static bool IsSafeUrl(Uri? uri)
    {
        return uri != null && IsSafeUrl(uri.ToString());
    }

    public static bool IsSafeUrl(string? url)
    {
        try
        {
            return IsSafeUrlBase(url);
        }
        catch
        {
            Log.Warn("Rejected unsafe evsatix url payload");
            return false;
        }
    }

    private static bool IsSafeUrlBase(string? input)
    {
        // Any control character is rejected before parsing, and so is a URL longer than 2048
        // characters.
        if (string.IsNullOrWhiteSpace(input) ||
            input.Length > MaxUrlLength ||
            input.Any(char.IsControl))
        {
            return false;
        }

        if (!Uri.TryCreate(input, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Do not allow userinfo, fragment, or metacharacters in queries/paths.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }
        if (!string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }

        foreach (var segment in uri.Segments)
        {
            var decoded = Uri.UnescapeDataString(segment);
            if (decoded == "/")
            {
                continue;
            }
            if (decoded.IndexOf('/') >= 0)
            {
                // A slash is allowed only as the single last character, so an encoded slash such
                // as "a%2Fb/", which decodes to "a/b/", is rejected.
                if (decoded.IndexOf('/') != decoded.Length - 1 || decoded.LastIndexOf('/') != decoded.IndexOf('/'))
                {
                    return false;
                }
            }
            // Each remaining token may contain only letters, digits and the characters . _ ~ = and
            // -.
            var token = decoded.Trim('/');
            if (token.Length != 0 && !SafeToken.IsMatch(token))
            {
                return false;
            }
        }

        if (!string.IsNullOrEmpty(uri.Query))
        {
            // The query is checked after decoding, so an encoded quote, backslash or angle bracket
            // is still caught.
            var query = Uri.UnescapeDataString(uri.Query);
            if (query.IndexOfAny(new[] { '\'', '"', '\\', '<', '>' }) >= 0)
            {
                return false;
            }
        }

        return true;
    }

    private static readonly Regex SafeToken = new($"^[A-Za-z0-9._~=-]{{1,{MaxUrlLength}}}$", RegexOptions.Compiled);
}
