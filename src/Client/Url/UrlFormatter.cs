/*
 * Checks an enrollment URL or an https controller URL and splits it into the controller's https
 * base address and the settings in its query. The checks run in a fixed order: scheme and host,
 * then the extra safety check for the custom scheme, then the query fields, then the list of
 * controlled collectives. The first check that fails throws UrlException carrying a display
 * message.
 */
using System.Text.RegularExpressions;
using System.Web;
using Shared.Client.Spa;
using Shared.Client.Url.Contracts;
using Shared.Utility.Url;
using ClientResources = Shared.Client.Resources.DisplayMessages;

namespace Shared.Client.Url;

/// <summary>
/// Reads enrollment URLs of the form
/// evsatix://host[:port]/?caFingerprint=HEX[&amp;nextCaFingerprint=HEX]&amp;idp=NAME[&amp;profileName=NAME][&amp;spaName=NAME&amp;spaKey=KEY]
/// [&amp;group=NAME&amp;weight=N] (weight 0 marks the group's fallback);
/// an https:// address with the same query is read the same way.
/// </summary>
public static class UrlFormatter
{
    private const string EnrollmentScheme = "evsatix";

    /// <summary>
    /// Exactly 64 hex digits in either case. The config stores them lowercased.
    /// </summary>
    private static readonly Regex Fingerprint = new("^[0-9a-fA-F]{64}$");

    /// <returns>the controller's base address</returns>
    /// <exception cref="UrlException">the URL is malformed, or its collective controls the profiles</exception>
    public static Uri ValidateControllerUrl(string url, IEnumerable<string> controlledCollectives, out UrlConfigContract config)
    {
        config = null;
        // The text is trimmed before parsing. A relative URL, another scheme such as http, or an
        // empty host is refused.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri) ||
            (uri.Scheme != EnrollmentScheme && uri.Scheme != Uri.UriSchemeHttps) || string.IsNullOrEmpty(uri.Host))
        {
            throw new UrlException($"'{url}' is not a controller URL.", ClientResources.InvalidControllerUrl);
        }

        if (uri.Scheme == EnrollmentScheme && !EvsatixUrlValidator.IsSafeUrl(uri))
        {
            throw new UrlException($"'{url}' is not a safe {EnrollmentScheme} URL.", ClientResources.InvalidControllerUrl);
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        string caFingerprint = query["caFingerprint"];
        string nextCaFingerprint = query["nextCaFingerprint"];
        // Fingerprints are optional but must match the pattern when present. idp is required.
        // weight must parse as an unsigned integer, so "-1" or "abc" fails.
        if ((caFingerprint != null && !Fingerprint.IsMatch(caFingerprint)) ||
            (nextCaFingerprint != null && !Fingerprint.IsMatch(nextCaFingerprint)) ||
            string.IsNullOrWhiteSpace(query["idp"]) || (query["weight"] != null && !uint.TryParse(query["weight"], out _)))
        {
            throw new UrlException($"'{url}' lacks a valid CA fingerprint or identity provider.", ClientResources.InvalidControllerUrl);
        }

        // The comparison ignores case, so an uppercase fingerprint in the URL still matches a
        // lowercase list entry. A null list counts as empty.
        if (caFingerprint != null && (controlledCollectives ?? []).Contains(caFingerprint, StringComparer.OrdinalIgnoreCase))
        {
            throw new UrlException($"The collective of '{uri.Authority}' controls its profiles.", ClientResources.ProfilesControlledByAdmin);
        }

        config = new UrlConfigContract
        {
            CaFingerprint = caFingerprint?.ToLowerInvariant(),
            NextCaFingerprint = nextCaFingerprint?.ToLowerInvariant(),
            IdentityProviderName = query["idp"],
            ProfileName = string.IsNullOrWhiteSpace(query["profileName"]) ? null : query["profileName"],
            Spa = query["spaKey"] == null ? null : new SpaConfig { Name = query["spaName"] ?? uri.Host, Key = query["spaKey"] },
            Group = string.IsNullOrWhiteSpace(query["group"]) ? null : query["group"],
            Weight = query["weight"] == null ? 1 : int.Parse(query["weight"]),
        };
        // Keeps the host and port, drops the path and query, and always switches to https. An
        // evsatix URL on port 8443 therefore gives an https base on port 8443.
        return new Uri($"{Uri.UriSchemeHttps}://{uri.Authority}/");
    }
}
