// Logs in to the controller stand-in through the real ControllerLoginApi with the token given on
// the command line: alice-token, bob-token (OTP on-boarding pending) or any other (wrong).
using System;
using System.Security.Cryptography;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Stubs;

var tokens = new InMemoryTokenProvider();
var certificates = new CertificateProviderStub();
var storage = new InMemorySecureStorage();
var controller = new ControllerApiStub(tokens, certificates) { Licences = 10, KeepMeSignedIn = true };
controller.Providers.Add(new ProviderNameObject { Name = "local", Type = "local" });
controller.Providers.Add(new ProviderNameObject { Name = "sso", Type = ProviderNameObject.SamlType });
controller.Accounts.Add(new ControllerAccount
{
    Token = "alice-token", Username = "alice", Entitlements = { "vpn", "wiki" },
    MessageOfTheDay = "Maintenance on Sunday.", PasswordExpires = DateTimeOffset.UtcNow.AddDays(3),
});
controller.Accounts.Add(new ControllerAccount { Token = "bob-token", Username = "bob", Entitlements = { "vpn" }, OtpOnBoardingPending = true });

// The fingerprint that the administrator gives the user with the controller's address.
string fingerprint = controller.Ca.GetCertHashString(HashAlgorithmName.SHA256);
var url = new ControllerUrl(new Uri("https://localhost/"));
using var api = new ControllerLoginApi(controller, certificates, storage, tokens, false);
try
{
    api.InitializeController(url, fingerprint, "local", null, out var provider, out string newCertificate, out string accepted);
    // Keeping the accepted CA under the host lets the certificate stub take it from storage on a
    // later set-up, rather than from the controller.
    storage.Write(url.Url.Host, newCertificate);
    Console.WriteLine($"Provider found: {provider.Name}; CA fingerprint accepted: {accepted}");

    provider.Token = args.Length > 0 ? args[0] : null;
    var loginData = new LoginData { IdentityProvider = provider, ControllerUrl = url };
    try
    {
        await api.LoginAsync(loginData, new AuthenticationDisplayMessages { AuthenticationFailed = "Wrong username or password." });
    }
    catch (OnBoardingOtpException e)
    {
        Console.WriteLine($"On-boarding of {e.Username}: {e.OtpMessage}");
        loginData.OnBoardingOtpSeed = api.InitializeOnBoardingOtpSeed();
        Console.WriteLine($"OTP seed: {loginData.OnBoardingOtpSeed.Secret}");
        string otp = ControllerApiStub.ComputeTotp(loginData.OnBoardingOtpSeed.Secret, DateTimeOffset.UtcNow);
        Console.WriteLine($"Authenticator code: {otp}");
        await api.LoginWithOnBoardingOtpAsync(loginData, otp, () => false);
    }

    foreach (IConsumable consumable in loginData.Consumables)
    {
        Console.WriteLine($"Message: {consumable.Message}");
    }
    Console.WriteLine($"Force keep me signed in: {loginData.ForceKeepMeSignedIn}");
    // Each token is an entitlement name, a dot and 32 random hex digits, so alice gets two: vpn
    // and wiki.
    Console.WriteLine($"Entitlement tokens: {string.Join(", ", tokens.AuthorizationData.Tokens)}");
}
catch (ErrorMessageException e)
{
    Console.WriteLine($"Login failed: {e.Message}");
}
