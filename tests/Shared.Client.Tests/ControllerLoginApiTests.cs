/*
 * Tests how ControllerLoginApi sets up a controller and logs in, using the in-memory token
 * provider, certificate provider and secure storage that are shared across each test. The
 * constructor fills the controller object with providers and three accounts, and each account
 * leads to a different login outcome. Most tests first call Initialize, which checks the
 * controller CA, stores its PEM under the URL host and puts a token on the identity provider, and
 * only then call the login path. The tests then check the exceptions and messages the API raises
 * and the tokens, certificates and consumables it leaves behind or clears.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Stubs;
using Xunit;

namespace Shared.Client.Tests;

public class ControllerLoginApiTests
{
    /// <summary>
    /// This text is passed to LoginAsync as the display message for failed authentication, and the
    /// wrong-token case expects to get it back as the exception message.
    /// </summary>
    private const string AuthenticationFailed = "Wrong credentials.";
    private readonly InMemoryTokenProvider _tokens = new();
    private readonly CertificateProviderStub _certificates = new();
    private readonly InMemorySecureStorage _storage = new();
    private readonly ControllerApiStub _controller;
    private readonly ControllerLoginApi _api;
    /// <summary>
    /// The host "localhost" is the secure-storage key for the CA PEM and is also the host expected
    /// on the MOTD consumable.
    /// </summary>
    private readonly ControllerUrl _url = new(new Uri("https://localhost/"));

    public ControllerLoginApiTests()
    {
        // Ten licences let logins succeed; tests set Licences to 0 to get LicenseError.
        // KeepMeSignedIn = true is expected to come back as LoginData.ForceKeepMeSignedIn.
        _controller = new ControllerApiStub(_tokens, _certificates) { Licences = 10, KeepMeSignedIn = true };
        _controller.Providers.Add(new ProviderNameObject { Name = "local", Type = "local" });
        _controller.Providers.Add(new ProviderNameObject { Name = "sso", Type = ProviderNameObject.SamlType });
        // Alice has an entitlement, a message of the day and a password that expires in three
        // days, so a successful login yields a password warning and then a MOTD.
        _controller.Accounts.Add(new ControllerAccount
        {
            Token = "alice-token", Username = "alice", Entitlements = { "vpn" },
            MessageOfTheDay = "Maintenance on Sunday.", PasswordExpires = DateTimeOffset.UtcNow.AddDays(3),
        });
        // Bob's pending OTP onboarding makes LoginAsync throw OnBoardingOtpException.
        _controller.Accounts.Add(new ControllerAccount { Token = "bob-token", Username = "bob", Entitlements = { "vpn" }, OtpOnBoardingPending = true });
        // Carol has no entitlements, so her login fails with NoEntitlementToken.
        _controller.Accounts.Add(new ControllerAccount { Token = "carol-token", Username = "carol" });
        _api = new ControllerLoginApi(_controller, _certificates, _storage, _tokens, false);
    }

    /// <summary>
    /// GetCertHashString gives the SHA-256 hash as an uppercase hex string, which is the
    /// fingerprint format that InitializeController accepts.
    /// </summary>
    private static string Fingerprint(X509Certificate2 ca) => ca.GetCertHashString(HashAlgorithmName.SHA256);

    /// <summary>
    /// Initializes with the matching fingerprint, then writes the returned PEM to storage under the
    /// host, as a caller would, so later calls find a stored CA. A null token leaves the provider
    /// without credentials.
    /// </summary>
    private LoginData Initialize(string token)
    {
        _api.InitializeController(_url, Fingerprint(_controller.Ca), "local", null, out IdentityProvider provider, out string certificate, out _);
        _storage.Write(_url.Url.Host, certificate);
        provider.Token = token;
        return new LoginData { IdentityProvider = provider, ControllerUrl = _url };
    }

    private Task Login(LoginData loginData) => _api.LoginAsync(loginData, new AuthenticationDisplayMessages { AuthenticationFailed = AuthenticationFailed });

    [Theory]
    [InlineData(false, "local", typeof(IdentityProvider))]
    [InlineData(true, "sso", typeof(SamlProvider))]
    public void InitializeControllerAcceptsNewCaWithMatchingFingerprint(bool lowerCase, string providerName, Type providerType)
    {
        // The lowercase case shows that fingerprints are matched without regard to case, and that
        // the accepted fingerprint is returned exactly as it was given.
        string fingerprint = lowerCase ? Fingerprint(_controller.Ca).ToLowerInvariant() : Fingerprint(_controller.Ca);
        Assert.False(_api.IsControllerInitialized());

        _api.InitializeController(_url, fingerprint, providerName, null, out IdentityProvider provider, out string certificate, out string accepted);

        Assert.IsType(providerType, provider);
        Assert.Equal(providerName, provider.Name);
        Assert.Equal(_controller.Ca.ExportCertificatePem(), certificate);
        Assert.Equal(fingerprint, accepted);
        Assert.True(_api.IsControllerInitialized());
    }

    [Fact]
    public void InitializeControllerAcceptsNextFingerprint()
    {
        string next = Fingerprint(_controller.Ca);

        // The current fingerprint "00" does not match, but the next fingerprint does, so that one
        // is accepted.
        _api.InitializeController(_url, "00", "local", next, out _, out _, out string accepted);

        Assert.Equal(next, accepted);
    }

    [Theory]
    [InlineData("00")]
    [InlineData(null)]
    public void InitializeControllerRejectsNewCaWithoutMatchingFingerprint(string? fingerprint)
    {
        // Starts as non-null so the Assert.Null below proves the method set the out value to null
        // before it threw.
        string accepted = "unset";

        var e = Assert.Throws<ErrorMessageException>(() =>
            _api.InitializeController(_url, fingerprint, "local", "11", out _, out _, out accepted));

        Assert.Equal(DisplayMessages.InvalidCertificateError, e.Message);
        Assert.Null(accepted);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void InitializeControllerUsesStoredCaWithoutCheck(bool controllerPresentsNextCa)
    {
        // With a PEM already in storage, no fingerprint is needed, even when the controller
        // presents its next CA. The certificate out value is then null because there is nothing
        // new to store.
        _storage.Write(_url.Url.Host, _controller.Ca.ExportCertificatePem());
        _controller.PresentsNextCa = controllerPresentsNextCa;

        _api.InitializeController(_url, null, "local", null, out IdentityProvider provider, out string certificate, out _);

        Assert.Equal("local", provider.Name);
        Assert.Null(certificate);
        Assert.True(_api.IsControllerInitialized());
    }

    [Fact]
    public void InitializeControllerFailsWithoutStoredCaWhenOneIsRequired()
    {
        // xUnit builds a new test instance for each test, so storage is empty here and a matching
        // fingerprint alone is not enough.
        var api = new ControllerLoginApi(_controller, _certificates, _storage, _tokens, true);

        var e = Assert.Throws<ErrorMessageException>(() =>
            api.InitializeController(_url, Fingerprint(_controller.Ca), "local", null, out _, out _, out _));

        Assert.Equal(DisplayMessages.InvalidCertificateError, e.Message);
    }

    [Fact]
    public void InitializeControllerRejectsUnknownProvider()
    {
        var e = Assert.Throws<ErrorMessageException>(() =>
            _api.InitializeController(_url, Fingerprint(_controller.Ca), "none", null, out _, out _, out _));

        Assert.Equal(DisplayMessages.InvalidIdentityProvider, e.Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task LoginHoldsTokensAndConsumables(bool caRotatedAfterSetup)
    {
        LoginData loginData = Initialize("alice-token");
        _controller.PresentsNextCa = caRotatedAfterSetup;

        await Login(loginData);

        Assert.NotNull(_tokens.ClaimsToken);
        Assert.Single(_tokens.AuthorizationData.Tokens);
        Assert.NotNull(_certificates.VpnCertificate);
        // The order matters: the password warning comes first and the MOTD second, and the MOTD
        // carries the URL host.
        Assert.Collection(loginData.Consumables,
            c => Assert.IsType<PasswordWarningConsumable>(c),
            c => Assert.Equal("localhost", Assert.IsType<MotdConsumable>(c).Host));
        Assert.Equal("Maintenance on Sunday.", loginData.Consumables[1].Message);
        Assert.True(loginData.ForceKeepMeSignedIn);
    }

    [Theory]
    [InlineData("wrong-token", 10, AuthenticationFailed)]
    [InlineData("carol-token", 10, DisplayMessages.NoEntitlementToken)]
    [InlineData("alice-token", 0, DisplayMessages.LicenseError)]
    public async Task FailedLoginShowsItsMessageAndClearsTokens(string token, int licences, string message)
    {
        LoginData loginData = Initialize(token);
        _controller.Licences = licences;
        // Values set beforehand show that a failed login clears earlier tokens and the VPN
        // certificate.
        _tokens.ClaimsToken = "earlier";
        _certificates.VpnCertificate = "earlier";

        var e = await Assert.ThrowsAsync<ErrorMessageException>(() => Login(loginData));

        Assert.Equal(message, e.Message);
        Assert.Null(_tokens.ClaimsToken);
        Assert.Null(_tokens.AuthorizationData);
        Assert.Null(_certificates.VpnCertificate);
        // Only an authentication failure (the wrong token) clears the provider's token; the
        // entitlement and licence failures keep it.
        Assert.Equal(token == "wrong-token", loginData.IdentityProvider.Token == null);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task NoClaimsResponseShowsContactAdministratorAndClearsTokens(bool caRotatedAfterSetup)
    {
        LoginData loginData = Initialize("alice-token");
        _controller.PresentsNextCa = caRotatedAfterSetup;
        // Whether or not the CA rotated, a response without claims must give the
        // contact-administrator message and clear the claims token.
        _controller.SendsNoClaimsResponse = true;
        _tokens.ClaimsToken = "earlier";

        var e = await Assert.ThrowsAsync<ErrorMessageException>(() => Login(loginData));

        Assert.StartsWith(DisplayMessages.PleaseContactYourAdministrator, e.Message);
        Assert.Null(_tokens.ClaimsToken);
    }

    [Fact]
    public async Task PendingOnBoardingAsksForOtp()
    {
        var e = await Assert.ThrowsAsync<OnBoardingOtpException>(() => Login(Initialize("bob-token")));

        Assert.Equal("bob", e.Username);
        Assert.Contains("authenticator", e.OtpMessage);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OnBoardingOtpEndsTheLogin(bool rightCode)
    {
        LoginData loginData = Initialize("bob-token");
        await Assert.ThrowsAsync<OnBoardingOtpException>(() => Login(loginData));
        // The OTP seed is created only after the onboarding exception. The code is a TOTP computed
        // from its secret for the current time, and a wrong code is expected to give
        // InternalError.
        loginData.OnBoardingOtpSeed = _api.InitializeOnBoardingOtpSeed();
        string code = ControllerApiStub.ComputeTotp(loginData.OnBoardingOtpSeed.Secret, DateTimeOffset.UtcNow);
        Task otpLogin = _api.LoginWithOnBoardingOtpAsync(loginData, rightCode ? code : "wrong", () => false);

        if (rightCode)
        {
            await otpLogin;
            Assert.NotNull(_tokens.ClaimsToken);
            Assert.Single(_tokens.AuthorizationData.Tokens);
            Assert.NotNull(_certificates.VpnCertificate);
        }
        else
        {
            var e = await Assert.ThrowsAsync<ErrorMessageException>(() => otpLogin);
            Assert.Equal(DisplayMessages.InternalError, e.Message);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CollectiveFailoverReplacesTheLoginError(bool failoverTakesOver)
    {
        LoginData loginData = Initialize("alice-token");
        _controller.Licences = 0;
        // With zero licences the login would fail with LicenseError. When the second handler
        // returns true, the login throws CollectiveFailoverPendingException instead; when both
        // handlers return false, the licence error still reaches the caller.
        _api.OnCollectiveFailoverTriggeredAsync += () => Task.FromResult(false);
        _api.OnCollectiveFailoverTriggeredAsync += () => Task.FromResult(failoverTakesOver);

        if (failoverTakesOver)
        {
            await Assert.ThrowsAsync<CollectiveFailoverPendingException>(() => Login(loginData));
        }
        else
        {
            var e = await Assert.ThrowsAsync<ErrorMessageException>(() => Login(loginData));
            Assert.Equal(DisplayMessages.LicenseError, e.Message);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task GetProviderDetailsGivesTheContract(bool caRotatedAfterSetup)
    {
        // Initializes without a token, because provider details need only a controller that has
        // been set up.
        Initialize(null);
        _controller.PresentsNextCa = caRotatedAfterSetup;

        ProviderNameObject provider = await _api.GetProviderDetailsAsync("sso");

        Assert.Equal(ProviderNameObject.SamlType, provider.Type);
    }

    [Fact]
    public async Task DnsIsResponsiveOnlyForASetController()
    {
        // Before initialization there is no controller to resolve, so the check reports false.
        Assert.False(await _api.IsDnsResponsive());

        Initialize(null);

        Assert.True(await _api.IsDnsResponsive());
    }

    [Fact]
    public async Task CleanUpForgetsControllerAndTokens()
    {
        await Login(Initialize("alice-token"));

        // CleanUp is expected to undo both initialization and login: the controller state, the
        // claims and authorization data, and the VPN certificate are all cleared.
        _api.CleanUp();

        Assert.False(_api.IsControllerInitialized());
        Assert.Null(_tokens.ClaimsToken);
        Assert.Null(_tokens.AuthorizationData);
        Assert.Null(_certificates.VpnCertificate);
    }
}
