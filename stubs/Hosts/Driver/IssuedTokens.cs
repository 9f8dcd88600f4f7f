// Part of the gateway stand-in: tells which tokens the controller stand-in issued, as a gateway
// trusts the controller's CA: signed by it and not expired.
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Tokens;

namespace Hosts.Driver;

public static class IssuedTokens
{
    public static Func<string, IssuedToken?> Reader(string caPem)
    {
        var publicKey = X509Certificate2.CreateFromPem(caPem).GetRSAPublicKey()!.ExportSubjectPublicKeyInfoPem();
        return raw =>
        {
            try
            {
                var token = TokenParser.ParseJwt<IssuedJwt>(raw, publicKey);
                return new IssuedToken(token.Jti, token.Expiration < DateTime.UtcNow ? TokenState.Expired : TokenState.Valid);
            }
            catch (Exception)
            {
                return null;
            }
        };
    }

    public class IssuedJwt
    {
        public string Jti { get; set; }
        public DateTime? Expiration { get; set; }
    }
}
