namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Makes the key pair of the VPN credential and joins it with the certificate the controller signed.
/// </summary>
public interface ISslProvider
{
    KeyPair GenerateKeyPair();

    /// <summary>The VPN credential: the signed certificate and its private key, as PEM.</summary>
    string CreateCertificate(KeyPair keyPair, string signedCertificatePem);
}

public class KeyPair
{
    /// <summary>The certificate signing request (PEM) that carries the public key.</summary>
    public string PublicKey { get; }
    public string PrivateKey { get; }

    public KeyPair(string publicKey, string privateKey)
    {
        PublicKey = publicKey;
        PrivateKey = privateKey;
    }
}
