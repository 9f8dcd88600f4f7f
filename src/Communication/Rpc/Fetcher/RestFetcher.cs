/*
 * Sends JSON requests to one controller address and maps failures to the program's exception
 * types. A single HttpClient is built on first use and kept until ResetConnection or Dispose. Its
 * sockets come from OpenSocketAsync, which can bind a source address, and its server check is
 * ValidateServerCertificate, which Connect also uses. On a refusal, the callback records in
 * _lastRefusalWasCa whether the CA chain was the cause, and Connect and Send pass that flag in
 * CertificateInvalidException. Transport errors and timeouts become IOException; statuses of 300
 * and above become HttpException types.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher;

/// <summary>
/// JSON over HTTPS with HttpClient. With a CA certificate the server must chain to that CA alone;
/// without one any server certificate is taken (only for fetching the CA, whose fingerprint the
/// caller checks).
/// </summary>
public class RestFetcher : IRestFetcher
{
    private readonly Uri _baseUri;
    /// <summary>
    /// Null when no PEM was given. In that case every server certificate is accepted.
    /// </summary>
    private readonly X509Certificate2? _caCertificate;
    /// <summary>
    /// Called for every new socket, so the source address can differ from one connection to the
    /// next.
    /// </summary>
    private readonly Func<string?> _sourceIp;
    private readonly int _timeoutSeconds;
    private readonly int? _apiVersion;
    private HttpClient? _client;
    /// <summary>
    /// Written by the validation callback and read by the catch blocks in Connect and Send. It is
    /// updated only when a CA is set.
    /// </summary>
    private bool _lastRefusalWasCa;

    public RestFetcher(Uri baseUri, string? caCertificatePem, Func<string?> sourceIp, int timeoutSeconds, int? apiVersion)
    {
        _baseUri = baseUri;
        // An empty or null PEM means no CA. Otherwise the certificate is read from the PEM text.
        _caCertificate = string.IsNullOrEmpty(caCertificatePem) ? null : X509Certificate2.CreateFromPem(caCertificatePem);
        _sourceIp = sourceIp;
        _timeoutSeconds = timeoutSeconds;
        _apiVersion = apiVersion;
    }

    /// <summary>
    /// Opens a TLS connection once, so that a server the CA does not vouch for is refused here.
    /// </summary>
    public void Connect()
    {
        // A single deadline covers both the TCP connect and the TLS handshake.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds));
        try
        {
            // Blocks on the async calls, so Connect holds the calling thread until success,
            // failure or timeout.
            using var stream = OpenSocketAsync(new DnsEndPoint(_baseUri.Host, _baseUri.Port), cancellation.Token).GetAwaiter().GetResult();
            // The stream and TLS session are closed right afterwards; the handshake on its own is
            // the test.
            using var ssl = new SslStream(stream, false, ValidateServerCertificate);
            ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = _baseUri.Host }, cancellation.Token)
                .GetAwaiter().GetResult();
        }
        catch (AuthenticationException)
        {
            // The handshake was refused, either by the callback or by the TLS layer. The flag
            // tells whether the CA chain was the reason.
            throw new CertificateInvalidException(_lastRefusalWasCa);
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException)
        {
            // A refused connection, a socket error or the timeout all become IOException.
            throw new IOException($"Connection to {_baseUri.Host} failed: {e.Message}", e);
        }
    }

    public void ResetConnection()
    {
        _client?.Dispose();
        _client = null;
    }

    public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader? header = null, int extraTimeout = 0)
        where TOut : new()
    {
        // location has the form "METHOD:path"; for example, "POST:api/login" sends a POST to
        // api/login relative to the base URI. The text before the first colon becomes the HTTP
        // method.
        var separator = location.IndexOf(':');
        var method = new HttpMethod(location[..separator]);
        // Resolution follows Uri rules. A path without a leading slash is appended after the
        // base's last slash, and one with a leading slash replaces the base path.
        using var request = new HttpRequestMessage(method, new Uri(_baseUri, location[(separator + 1)..]));
        // GET never carries a body, and null data gives no body either.
        if (data != null && method != HttpMethod.Get)
        {
            request.Content = new StringContent(Serializer.ToJson(data), Encoding.UTF8, "application/json");
        }

        var body = Send(request, header, extraTimeout);
        // When TOut is object the answer is ignored. An empty or whitespace body also yields a new
        // TOut instead of a parse error.
        if (typeof(TOut) == typeof(object) || string.IsNullOrWhiteSpace(body))
        {
            return new TOut();
        }

        try
        {
            return Serializer.ToObject<TOut>(body);
        }
        catch (JsonException e)
        {
            // A body that is not valid JSON for TOut becomes FormatException naming the location.
            throw new FormatException($"The answer to {location} is not what was expected: {e.Message}", e);
        }
    }

    public void Upload(string uri, string filePath, AuthorizationHeader? header)
    {
        using var file = File.OpenRead(filePath);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, uri));
        // Sent as multipart form data with the field name "file" and the file's own name. The file
        // stays open until the request has been sent.
        request.Content = new MultipartFormDataContent { { new StreamContent(file), "file", Path.GetFileName(filePath) } };
        // The response body is discarded; only error statuses throw.
        Send(request, header, 0);
    }

    private string Send(HttpRequestMessage request, AuthorizationHeader? header, int extraTimeout)
    {
        // With API version 3, the Accept header becomes "application/json; version=3". Without a
        // version it is plain application/json.
        request.Headers.Accept.Add(_apiVersion is { } version
            ? MediaTypeWithQualityHeaderValue.Parse($"application/json; version={version}")
            : new MediaTypeWithQualityHeaderValue("application/json"));
        if (header != null)
        {
            // Added without validation, so the value is sent exactly as the header object formed
            // it.
            request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
        }

        // A single deadline covers sending and reading the body: the base timeout plus
        // extraTimeout seconds. HttpClient's own timeout is infinite, so only this token ends a
        // slow request.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds + extraTimeout));
        HttpResponseMessage response;
        try
        {
            // The client is built on first use. After ResetConnection, the next call builds a new
            // client.
            response = (_client ??= CreateClient()).Send(request, cancellation.Token);
        }
        catch (HttpRequestException e) when (e.InnerException is AuthenticationException)
        {
            // A TLS failure inside a request is reported the same way as one from Connect.
            throw new CertificateInvalidException(_lastRefusalWasCa);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            // Other request errors and the deadline both become IOException.
            throw new IOException($"Request to {_baseUri.Host} failed: {e.Message}", e);
        }

        using (response)
        {
            // The whole body is read before the status is checked, so the error exceptions carry
            // the server's text.
            using var reader = new StreamReader(response.Content.ReadAsStream(cancellation.Token));
            var body = reader.ReadToEnd();
            var status = (int)response.StatusCode;
            Log.Debug($"{request.Method} {request.RequestUri?.AbsolutePath} -> {status}");
            // Anything below 300 counts as success. Redirects are not followed, so 3xx answers end
            // up among the exceptions below, with 303 getting its own type.
            if (status < 300)
            {
                return body;
            }

            var message = $"HTTP {status} {response.ReasonPhrase}";
            throw status switch
            {
                HttpResponseCode.SeeOther => new HttpSeeOtherException(body, message),
                HttpResponseCode.Unauthorized => new HttpUnauthorizedException(body, message),
                HttpResponseCode.PaymentRequired => new HttpLicenseException(body, message),
                HttpResponseCode.NotFound => new HttpNotFoundException(body, message),
                HttpResponseCode.NotAllowed => new HttpNotAllowedException(body, message),
                HttpResponseCode.NotAcceptable => new HttpNotAcceptableException(body, message),
                HttpResponseCode.PreconditionFailed => new HttpPreconditionFailedException(body, message),
                HttpResponseCode.InternalServerError => new HttpInternalServerError(body, message),
                _ => new HttpException(status, body, message)
            };
        }
    }

    private HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = ValidateServerCertificate },
            ConnectCallback = (context, token) => OpenSocketAsync(context.DnsEndPoint, token),
        };
        // Infinite because Send gives each request its own cancellation deadline.
        return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Connects from the overriding source address when one is set at that moment.
    /// </summary>
    private async ValueTask<Stream> OpenSocketAsync(DnsEndPoint endPoint, CancellationToken token)
    {
        // No using here: on success the NetworkStream owns the socket and closes it later, and on
        // failure the catch disposes it.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            if (_sourceIp() is { Length: > 0 } sourceIp)
            {
                // Port 0 lets the OS pick the local port. A value that is not an IP address makes
                // IPAddress.Parse throw, and the socket is disposed.
                socket.Bind(new IPEndPoint(IPAddress.Parse(sourceIp), 0));
            }

            await socket.ConnectAsync(endPoint, token);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // Without a CA every certificate passes, and the flag keeps its earlier value.
        if (_caCertificate == null)
        {
            return true;
        }

        _lastRefusalWasCa = false;
        // A missing certificate, or one whose name does not match the host, fails before any chain
        // is built. The name check comes from the platform's policy errors, not from the pinned
        // chain.
        if (certificate == null || errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            Log.Warn($"The certificate of {_baseUri.Host} does not name it.");
            return false;
        }

        using var pinnedChain = new X509Chain();
        // The given CA is the only root. The system trust store is not consulted, so a certificate
        // from any other CA fails even if it is publicly trusted.
        pinnedChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        pinnedChain.ChainPolicy.CustomTrustStore.Add(_caCertificate);
        // Revocation is not checked, so building the chain needs no revocation lookups.
        pinnedChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Reuses the certificate when it already is an X509Certificate2; otherwise it is loaded
        // from its raw bytes.
        if (pinnedChain.Build(certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData())))
        {
            return true;
        }

        Log.Warn($"The certificate of {_baseUri.Host} does not chain to the controller's CA: " +
                 string.Join(", ", pinnedChain.ChainStatus.Select(status => status.StatusInformation)));
        // Set only here, so the flag is true only when the name matched but the chain to the CA
        // failed.
        _lastRefusalWasCa = true;
        return false;
    }

    public void Dispose()
    {
        ResetConnection();
    }
}
