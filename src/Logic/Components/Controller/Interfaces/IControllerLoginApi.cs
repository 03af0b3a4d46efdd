using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    /// <summary>
    /// The login sequence against one controller.
    /// </summary>
    public interface IControllerLoginApi
    {
        /// <summary>
        /// True when a controller and its identity provider are set up.
        /// </summary>
        bool IsControllerInitialized();

        /// <summary>
        /// Sets up the controller: retrieves its CA certificate, checks a newly retrieved one
        /// against the expected fingerprints and finds the identity provider.
        /// </summary>
        /// <param name="controllerUrl">Controller URL.</param>
        /// <param name="caFingerprint">Expected SHA-256 fingerprint of the controller's CA.</param>
        /// <param name="identityProviderName">Name of the identity provider.</param>
        /// <param name="nextCaFingerprint">Fingerprint of the CA the controller may rotate to.</param>
        /// <param name="identityProvider">The identity provider found.</param>
        /// <param name="newCertificate">The newly retrieved CA certificate, null when the stored one is used.</param>
        /// <param name="newCertificateFingerprint">The fingerprint that the new certificate matched.</param>
        void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint,
            out IdentityProvider identityProvider, out string newCertificate, out string newCertificateFingerprint);

        /// <summary>
        /// Logs in: obtains the claims token, the entitlement tokens and the VPN certificate.
        /// </summary>
        /// <param name="loginData">Login data; receives the consumables and client settings.</param>
        /// <param name="displayMessages">Texts shown for authentication failures.</param>
        System.Threading.Tasks.Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages);

        /// <summary>
        /// Fetches the contract of an identity provider.
        /// </summary>
        System.Threading.Tasks.Task<ProviderNameObject> GetProviderDetailsAsync(string providerName);

        /// <summary>
        /// Asks the controller for a new on-boarding OTP seed for the current identity provider.
        /// </summary>
        IOtpSeed InitializeOnBoardingOtpSeed();

        /// <summary>
        /// Drops the tokens and forgets the controller.
        /// </summary>
        void CleanUp();
    }
}
