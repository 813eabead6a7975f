namespace Shared.Ssl.Exceptions;

/// <summary>
/// A server certificate was refused; <see cref="InvalidCa"/> when it does not chain to the trusted CA.
/// </summary>
public class CertificateInvalidException : Exception
{
    public CertificateInvalidException(string message, bool invalidCa = false, Exception innerException = null)
        : base(message, innerException)
    {
        InvalidCa = invalidCa;
    }

    public bool InvalidCa { get; }
}
