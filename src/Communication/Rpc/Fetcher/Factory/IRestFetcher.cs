namespace Shared.Communication.Rpc.Fetcher.Factory;

public class AuthorizationHeader
{
    public string Authorization { get; set; }
}

/// <summary>
/// JSON over HTTPS to one server. Location is "METHOD:/path?query". Failed statuses come as
/// HttpException kinds, connection failures as IOException, a refused server certificate as
/// CertificateInvalidException, a malformed answer as FormatException.
/// </summary>
public interface IRestFetcher : IDisposable
{
    void Connect();
    void ResetConnection();
    TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader? header = null, int extraTimeout = 0) where TOut : new();
    void Upload(string uri, string filePath, AuthorizationHeader? header);
}
