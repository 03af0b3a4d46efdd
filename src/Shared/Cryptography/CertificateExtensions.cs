using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography;

public static class CertificateExtensions
{
    /// <summary>
    /// The SHA-256 of a PEM certificate's DER bytes, as lower-case hex without separators.
    /// </summary>
    public static string GetSha256ThumbprintLower(this string pemCertificate)
    {
        using X509Certificate2 certificate = X509Certificate2.CreateFromPem(pemCertificate);
        return Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
    }
}
