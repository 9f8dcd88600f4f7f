namespace Shared.Client.Tokens;

/// <summary>
/// The controller's claims token: the raw JWT and what its payload says.
/// </summary>
public class ClaimsToken
{
    public string Token { get; }
    public ClaimsTokenInfo Info { get; }

    public ClaimsToken(string token, ClaimsTokenInfo info)
    {
        Token = token;
        Info = info;
    }
}

public class ClaimsTokenInfo
{
    public string TokenId { get; set; }
    public string? Username { get; set; }
    public string? DistinguishedName { get; set; }
    public DateTime? Expiration { get; set; }
    public DateTime? NotBefore { get; set; }

    public override string ToString() =>
        $"Id: {TokenId}, Username: {Username}, DN: {DistinguishedName}, Expires: {Expiration:u}";
}
