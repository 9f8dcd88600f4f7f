// Part of the stand-in for the native TLS shim (see SslWrapper): one tunnel to a gateway, TLS over TCP
// through SslStream with the client's VPN credential, the server certificate checked against the
// controller's CA only. DTLS, QUIC and the single-packet knock are not available on this stack.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Vpn;

namespace Shared.Ssl;

internal sealed class TlsTunnel : IDisposable
{
    private readonly TcpClient _client;
    private readonly object _writeLock = new();

    private TlsTunnel(TcpClient client, SslStream stream)
    {
        _client = client;
        Stream = stream;
    }

    /// <summary>
    /// Read only by the proxy engine's reader of this tunnel; writes go through <see cref="Write"/>.
    /// </summary>
    public SslStream Stream { get; }

    public static VpnDriverError Open(string host, string ip, int port, int timeoutSeconds, bool verifyPeer,
        bool dtls, bool quic, string credential, string ca, string spaMode, string spaKey, string sourceIp,
        out TlsTunnel tunnel)
    {
        tunnel = null;
        if (dtls || quic)
        {
            return new VpnDriverError(VpnErrorCode.NotSupported, (dtls ? "DTLS" : "QUIC") + " is not available on the .NET TLS stack");
        }

        if (!string.IsNullOrEmpty(spaMode) && !string.IsNullOrEmpty(spaKey))
        {
            return new VpnDriverError(VpnErrorCode.NotSupported, $"single-packet authorization ({spaMode}) is not available");
        }

        if (!IPAddress.TryParse(ip, out var address))
        {
            return new VpnDriverError(VpnErrorCode.ConnectionFailed, $"no address for '{host}'");
        }

        X509Certificate2 certificate;
        try
        {
            certificate = LoadCredential(credential);
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
        {
            return new VpnDriverError(VpnErrorCode.BadClientCertificate, "unreadable client credential: " + e.Message);
        }

        if (!certificate.HasPrivateKey)
        {
            return new VpnDriverError(VpnErrorCode.BadClientCertificate, "client credential holds no private key");
        }

        var trust = new X509Certificate2Collection();
        try
        {
            trust.ImportFromPem(ca ?? "");
        }
        catch (CryptographicException e)
        {
            return new VpnDriverError(VpnErrorCode.BadCACertificate, "unreadable CA certificate: " + e.Message);
        }

        if (trust.Count == 0)
        {
            return new VpnDriverError(VpnErrorCode.BadCACertificate, "no CA certificate given");
        }

        var client = sourceIp == null
            ? new TcpClient(address.AddressFamily)
            : new TcpClient(new IPEndPoint(IPAddress.Parse(sourceIp), 0));
        var refusal = VpnErrorCode.None;
        var options = new SslClientAuthenticationOptions
        {
            TargetHost = string.IsNullOrEmpty(host) ? ip : host,
            ClientCertificates = new X509CertificateCollection { certificate },
            RemoteCertificateValidationCallback = (_, serverCertificate, _, errors) =>
            {
                refusal = verifyPeer ? CheckServer(serverCertificate, errors, trust, host) : VpnErrorCode.None;
                return refusal == VpnErrorCode.None;
            }
        };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            client.ConnectAsync(address, port, timeout.Token).AsTask().GetAwaiter().GetResult();
            var stream = new SslStream(client.GetStream(), false);
            stream.AuthenticateAsClientAsync(options, timeout.Token).GetAwaiter().GetResult();
            tunnel = new TlsTunnel(client, stream);
            return new VpnDriverError(VpnErrorCode.None, $"{stream.SslProtocol} {stream.NegotiatedCipherSuite}");
        }
        catch (OperationCanceledException)
        {
            client.Dispose();
            return new VpnDriverError(VpnErrorCode.ConnectionTimeout, $"no connection within {timeoutSeconds} s");
        }
        catch (AuthenticationException e)
        {
            client.Dispose();
            if (refusal != VpnErrorCode.None)
            {
                return new VpnDriverError(refusal, "server certificate refused");
            }

            // A handshake that the server ends with a certificate alert refused this client's credential.
            var text = e.ToString();
            return text.Contains("alert") && (text.Contains("certificate") || text.Contains("unknown ca"))
                ? new VpnDriverError(VpnErrorCode.BadClientCertificate, "client certificate refused: " + e.InnerException?.Message)
                : new VpnDriverError(VpnErrorCode.ConnectionFailed, "handshake failed: " + (e.InnerException ?? e).Message);
        }
        catch (Exception e) when (e is SocketException or IOException)
        {
            client.Dispose();
            return new VpnDriverError(VpnErrorCode.ConnectionFailed, e.Message);
        }
    }

    public bool Write(byte[] data, int len)
    {
        try
        {
            lock (_writeLock)
            {
                Stream.Write(data, 0, len);
            }

            return true;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or NotSupportedException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        Stream.Dispose();
        _client.Dispose();
    }

    /// <summary>
    /// The credential is base64 PKCS#12 without a password, or PEM holding the certificate and its key.
    /// </summary>
    private static X509Certificate2 LoadCredential(string credential)
    {
        return credential.Contains("-----BEGIN")
            ? X509Certificate2.CreateFromPem(credential, credential)
            : X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(credential), null);
    }

    /// <summary>
    /// The name is checked only when a host name was given (an IP literal gateway has none).
    /// </summary>
    private static VpnErrorCode CheckServer(X509Certificate certificate, SslPolicyErrors errors,
        X509Certificate2Collection trust, string host)
    {
        if (certificate == null)
        {
            return VpnErrorCode.BadServerCertificate;
        }

        if (!string.IsNullOrEmpty(host) && errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            return VpnErrorCode.ServerNameError;
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(trust);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()))
            ? VpnErrorCode.None
            : VpnErrorCode.BadServerCertificate;
    }
}
