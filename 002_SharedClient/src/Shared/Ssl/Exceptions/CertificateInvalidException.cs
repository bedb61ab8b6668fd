namespace Shared.Ssl.Exceptions;

/// <summary>
/// A peer's TLS certificate was not accepted. InvalidCa tells that it does not chain to the
/// trusted CA, which a newer CA may mend.
/// </summary>
public class CertificateInvalidException : Exception
{
    public CertificateInvalidException(bool invalidCa, string? message = null)
        : base(message ?? (invalidCa ? "The certificate is not issued by the trusted CA." : "The certificate is not valid."))
    {
        InvalidCa = invalidCa;
    }

    public bool InvalidCa { get; }
}
