namespace Shared.Ssl.Exceptions
{
    /// <summary>
    /// The server's certificate was refused; <see cref="InvalidCa"/> when its CA is not the pinned one.
    /// </summary>
    public class CertificateInvalidException : Exception
    {
        public CertificateInvalidException(bool invalidCa) : base(invalidCa ? "Untrusted certificate authority" : "Invalid certificate")
        {
            InvalidCa = invalidCa;
        }

        public bool InvalidCa { get; }
    }
}
