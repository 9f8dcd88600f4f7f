using System.Text.Json;
using Shared.Utility.Json;

namespace Shared.Client.Structs;

/// <summary>
/// The OIDC refresh token kept in secure storage, with the user it belongs to.
/// </summary>
public class OidcRefreshToken
{
    public string? Username { get; set; }
    public string? RefreshToken { get; set; }

    public static OidcRefreshToken? CreateFromJson(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            return Serializer.ToObject<OidcRefreshToken>(json);
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }

    public string ToJson() => Serializer.ToJson(this);
}
