using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    /// <summary>
    /// The controller's REST API.
    /// </summary>
    public interface IControllerApi
    {
        bool IsInitialized { get; }

        /// <summary>
        /// Connects to the controller, trusting the given CA certificate.
        /// </summary>
        void Initialize(ControllerUrl controllerUrl, string caCertificate);

        /// <summary>
        /// Trusts the controller's next CA; true when the controller presents it.
        /// </summary>
        bool MigrateNextCaCertificate();

        /// <summary>
        /// The identity provider's contract, null when the controller has none of that name.
        /// </summary>
        ProviderNameObject FetchIdentityProviderByName(string name);

        /// <summary>
        /// Authenticates with the provider's token and keeps the claims token obtained.
        /// </summary>
        System.Threading.Tasks.Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider identityProvider);

        /// <summary>
        /// Ends the on-boarding with the OTP of the seed and keeps the claims token obtained.
        /// </summary>
        System.Threading.Tasks.Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);

        /// <summary>
        /// Obtains and keeps the entitlement tokens with the claims token.
        /// </summary>
        System.Threading.Tasks.Task<AuthorizationData> UpdateEntitlementTokensAsync();

        /// <summary>
        /// Obtains the VPN certificate with the entitlement tokens; false when none is issued.
        /// </summary>
        bool UpdateVpnCertificate();

        /// <summary>
        /// A new on-boarding OTP seed for the provider's user.
        /// </summary>
        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider identityProvider);

        /// <summary>
        /// Forgets the trust and the session.
        /// </summary>
        void CleanUp();
    }
}
