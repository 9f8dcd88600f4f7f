namespace Shared.Communication.Rpc.Fetcher.Factory;

public static class RestFetcherFactory
{
    /// <summary>
    /// A fetcher for the server at baseUri; caCertificate null or empty takes any server
    /// certificate (only to fetch the CA itself). sourceIp gives the local address to connect from, if any.
    /// </summary>
    public static IRestFetcher Create(Uri baseUri, string? caCertificate, Func<string?> sourceIp, int timeoutSeconds, int? apiVersion = null)
    {
        return new RestFetcher(baseUri, caCertificate, sourceIp, timeoutSeconds, apiVersion);
    }
}
