// Stand-in for the controller's REST API: an in-memory controller with its CAs, identity
// providers, user accounts and licence seats, answering from how it was set up; no network.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Stubs;

/// <summary>
/// A user account of the controller stand-in.
/// </summary>
public class ControllerAccount
{
    /// <summary>
    /// The credential token that the user signs in with.
    /// </summary>
    public string Token { get; set; }
    public string Username { get; set; }
    public List<string> Entitlements { get; set; } = new();
    public string MessageOfTheDay { get; set; }
    public DateTimeOffset PasswordExpires { get; set; } = DateTimeOffset.MaxValue;
    public bool OtpOnBoardingPending { get; set; }
    public string OtpSecret { get; set; }
}

public record OtpSeed(string Secret) : IOtpSeed;

public class ControllerApiStub(ITokenProvider tokenProvider, CertificateProviderStub certificateProvider) : IControllerApi
{
    private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private readonly HashSet<string> _seats = new();
    private string _trustedCa;
    private ControllerAccount _user;

    public X509Certificate2 Ca { get; } = CreateCa("CN=Controller CA");
    public X509Certificate2 NextCa { get; } = CreateCa("CN=Controller next CA");

    /// <summary>
    /// True once the controller has rotated to its next CA.
    /// </summary>
    public bool PresentsNextCa { get; set; }
    private X509Certificate2 PresentedCa => PresentsNextCa ? NextCa : Ca;
    public string PresentedCaCertificate => PresentedCa.ExportCertificatePem();

    public List<ProviderNameObject> Providers { get; } = new();
    public List<ControllerAccount> Accounts { get; } = new();

    /// <summary>
    /// How many users may hold a licence seat.
    /// </summary>
    public int Licences { get; set; }

    /// <summary>
    /// The keep-me-signed-in setting sent to clients; null sends no client settings.
    /// </summary>
    public bool? KeepMeSignedIn { get; set; }

    /// <summary>
    /// True makes claims-token requests end with no response.
    /// </summary>
    public bool SendsNoClaimsResponse { get; set; }

    public bool IsInitialized => _trustedCa != null;

    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        _trustedCa = caCertificate;
        CheckTrust();
    }

    public bool MigrateNextCaCertificate()
    {
        _trustedCa = NextCa.ExportCertificatePem();
        return PresentsNextCa;
    }

    public ProviderNameObject FetchIdentityProviderByName(string name)
    {
        CheckTrust();
        return Providers.FirstOrDefault(p => p.Name == name);
    }

    public Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider identityProvider)
    {
        ControllerAccount account = FindAccount(identityProvider);
        if (account.OtpOnBoardingPending)
        {
            var error = new OnBoardingRestErrorContract
            {
                Message = "OTP on-boarding is pending.",
                OtpRequired = true,
                OtpMessage = $"{account.Username}, enrol the new OTP seed in your authenticator app.",
                Username = account.Username,
            };
            throw new HttpPreconditionFailedException("Precondition Failed", JsonSerializer.Serialize(error));
        }
        return Task.FromResult(SendsNoClaimsResponse ? null : IssueClaimsToken(account));
    }

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider identityProvider)
    {
        ControllerAccount account = FindAccount(identityProvider);
        account.OtpSecret = RandomNumberGenerator.GetString(Base32, 32);
        return new OtpSeed(account.OtpSecret);
    }

    public Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled)
    {
        ControllerAccount account = FindAccount(identityProvider);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The code of the step before is accepted too, for a code entered at a step's end.
        if (account.OtpSecret == null || seed?.Secret != account.OtpSecret ||
            (otp != ComputeTotp(account.OtpSecret, now) && otp != ComputeTotp(account.OtpSecret, now.AddSeconds(-30))))
        {
            throw new HttpUnauthorizedException("Unauthorized");
        }
        account.OtpOnBoardingPending = false;
        return Task.FromResult(IssueClaimsToken(account));
    }

    public Task<AuthorizationData> UpdateEntitlementTokensAsync()
    {
        CheckTrust();
        if (tokenProvider.ClaimsToken == null || _user == null)
        {
            throw new InvalidClaimsTokenException("No claims token is held.");
        }
        if (!_seats.Contains(_user.Username))
        {
            if (_seats.Count >= Licences)
            {
                throw new HttpLicenseException("All user licences are in use.");
            }
            _seats.Add(_user.Username);
        }
        tokenProvider.AuthorizationData = new AuthorizationData
        {
            Tokens = _user.Entitlements.Select(e => $"{e}.{NewToken()}").ToList(),
            MessageOfTheDay = _user.MessageOfTheDay,
            ClientSettings = KeepMeSignedIn is bool keep ? new ClientSettings { KeepMeSignedIn = keep } : null,
        };
        return Task.FromResult(tokenProvider.AuthorizationData);
    }

    public bool UpdateVpnCertificate()
    {
        CheckTrust();
        if (tokenProvider.AuthorizationData == null || tokenProvider.AuthorizationData.Tokens.Count == 0)
        {
            return false;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var request = new CertificateRequest($"CN={_user.Username}", ECDsa.Create(), HashAlgorithmName.SHA256);
        using X509Certificate2 certificate = request.Create(PresentedCa, now, now.AddDays(1), RandomNumberGenerator.GetBytes(8));
        certificateProvider.VpnCertificate = certificate.ExportCertificatePem();
        return true;
    }

    public void CleanUp()
    {
        _trustedCa = null;
        _user = null;
    }

    /// <summary>
    /// The TOTP of a base32 secret at a time (RFC 6238: HMAC-SHA1, 30 s steps, 6 digits), as an
    /// authenticator app computes it.
    /// </summary>
    public static string ComputeTotp(string secret, DateTimeOffset time)
    {
        var key = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in secret)
        {
            buffer = (buffer << 5) | Base32.IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                key.Add((byte)(buffer >> bits));
            }
        }
        byte[] counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, time.ToUnixTimeSeconds() / 30);
        byte[] hash = HMACSHA1.HashData(key.ToArray(), counter);
        int offset = hash[^1] & 0x0f;
        int code = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7fffffff;
        return (code % 1_000_000).ToString("D6");
    }

    private static X509Certificate2 CreateCa(string subject)
    {
        var request = new CertificateRequest(subject, ECDsa.Create(), HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    private void CheckTrust()
    {
        if (_trustedCa != PresentedCaCertificate)
        {
            throw new CertificateInvalidException("The controller's certificate is not signed by the trusted CA.", true);
        }
    }

    private ControllerAccount FindAccount(IdentityProvider identityProvider)
    {
        CheckTrust();
        return Accounts.FirstOrDefault(a => a.Token == identityProvider.Token) ?? throw new HttpUnauthorizedException("Unauthorized");
    }

    private PostAuthenticationResponse IssueClaimsToken(ControllerAccount account)
    {
        _user = account;
        tokenProvider.ClaimsToken = NewToken();
        bool expiresSoon = account.PasswordExpires < DateTimeOffset.UtcNow.AddDays(14);
        return new PostAuthenticationResponse
        {
            PasswordWarning = expiresSoon
                ? new PasswordWarningContract { Message = $"Your password expires on {account.PasswordExpires:d}.", Expires = account.PasswordExpires }
                : null,
        };
    }
}
