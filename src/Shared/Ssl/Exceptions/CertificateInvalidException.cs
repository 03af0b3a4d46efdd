using System;

namespace Shared.Ssl.Exceptions;

/// <summary>
/// The server's certificate was not accepted.
/// </summary>
public class CertificateInvalidException(string message, bool invalidCa) : Exception(message)
{
    /// <summary>
    /// True when the server's certificate is not signed by the CA that the client trusts.
    /// </summary>
    public bool InvalidCa { get; } = invalidCa;
}
