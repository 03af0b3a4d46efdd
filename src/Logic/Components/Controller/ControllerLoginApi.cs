/*
 * Runs the client's login against a controller in two phases: first, binding to a controller and
 * checking its CA certificate and identity provider; then, fetching the tokens a session needs.
 * InitializeController must come first. It sets the controller URL and identity provider fields,
 * and every later step checks them. LoginAsync then runs three steps in order: the claims token,
 * the entitlement tokens and the VPN certificate. LoginWithOnBoardingOtpAsync replaces the first
 * step with an on-boarding OTP check. Transport and parse failures are mapped to user-facing
 * ErrorMessageException messages. Many failures first raise the collective-failover event, which
 * can turn the error into CollectiveFailoverPendingException instead. CleanUp and Dispose clear
 * the tokens and the controller state.
 */
using Shared.Client.Resources;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Client.App.Interfaces;
using Shared.Utility.Json;
using DnsClient;
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Net;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Keeps the current controller URL and identity provider between calls, so one instance serves
    /// one controller at a time until CleanUp resets it.
    /// </summary>
    public class ControllerLoginApi : IControllerLoginApi, IDisposable
    {
        private IControllerApi _controllerApi;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        /// <summary>
        /// Passed unchanged to the certificate provider when the CA certificate is retrieved for a
        /// new controller.
        /// </summary>
        private bool _requireCaInStorage;
        /// <summary>
        /// Set by SetNewController and cleared by CleanUp; a null value makes IsOperationValid
        /// throw, so no login step can run.
        /// </summary>
        private ControllerUrl _controllerUrl;
        /// <summary>
        /// Set by InitializeController and overwritten by LoginAsync from the login data. The OTP,
        /// entitlement and VPN steps require it to be non-null.
        /// </summary>
        private IdentityProviders.IdentityProvider _identityProvider;
        /// <summary>
        /// One timeout shared by both DNS probes: the DnsClient query on desktop and the
        /// cancellation token on mobile.
        /// </summary>
        private readonly TimeSpan _dnsResponseTimeout;

        /// <summary>
        /// Initializes a new instance of the ControllerLoginApi class.
        /// </summary>
        /// <param name="controllerApi">Controller API.</param>
        /// <param name="certificateProvider">Certificate provider.</param>
        /// <param name="secureStorage">Secure storage.</param>
        /// <param name="tokenProvider">Token provider.</param>
        /// <param name="requireCaCertificateInSystemStorage">If set to true verify if the CA certificate exists
        /// in the client storage.</param>
        public ControllerLoginApi(IControllerApi controllerApi,
                                  ICertificateProvider certificateProvider,
                                  ISecureStorage secureStorage,
                                  ITokenProvider tokenProvider, bool requireCaCertificateInSystemStorage)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _requireCaInStorage = requireCaCertificateInSystemStorage;

            // Two seconds caps each DNS probe, so IsDnsResponsive answers quickly when name
            // resolution hangs.
            _dnsResponseTimeout = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Each handler returns a task of bool. TriggerFailoverAsync reads the combined result to
        /// decide whether a failover is now pending.
        /// </summary>
        public event Func<System.Threading.Tasks.Task<bool>> OnCollectiveFailoverTriggeredAsync;

        /// <summary>
        /// Triggers failover handling during login operations.
        /// </summary>
        private async System.Threading.Tasks.Task TriggerFailoverAsync()
        {
            // When the helper reports true, the caller's own error message is replaced by
            // CollectiveFailoverPendingException. When it reports false, this returns and the
            // caller throws its usual mapped error.
            if (await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false))
            {
                throw new CollectiveFailoverPendingException();
            }
        }

        /// <summary>
        /// Cleans the tokens related to an invalid login.
        /// An invalid login can be caused by a wrong username, provider or password, a failed
        /// on-boarding or a CA certificate mismatch from an in-guest attack.
        /// </summary>
        private void CleanLoginTokens()
        {
            // Clears both the claims token and the authorization data, so a failed attempt leaves
            // no half-finished session behind.
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// checkAll false only requires a controller URL; true also requires an identity provider.
        /// Either failure throws InvalidOperationException with no message, after logging.
        /// </summary>
        private void IsOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            // LoginAsync uses the short check because it takes its identity provider from the
            // login data right after this.
            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        /// <inheritdoc />
        public bool IsControllerInitialized() => _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;

        /// <inheritdoc />
        public void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint, out IdentityProviders.IdentityProvider identityProvider, out string newCertificate,
            out string newCertificateFingerprint)
        {
            // Starts as null so every exit leaves it defined. It gets a value only when a
            // fingerprint matches.
            newCertificateFingerprint = null;
            SetNewController(controllerUrl, out newCertificate);

            // The fingerprint check runs only when SetNewController returned a certificate. If the
            // CA was migrated after an invalid-certificate error, newCertificate is null and this
            // block is skipped.
            if (!string.IsNullOrEmpty(newCertificate))
            {
                // A certificate arrived but there is no expected fingerprint to compare it with,
                // so the login is refused rather than accepted unchecked.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                // Lowercase SHA-256 thumbprint of the received certificate. CheckFingerprints
                // compares it without regard to case.
                string fingerprint = newCertificate.GetSha256ThumbprintLower();
                if (!CheckFingerprints(fingerprint, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
                {
                    // CheckFingerprints puts the next fingerprint in the out value even when
                    // nothing matches, so it is reset here before throwing.
                    newCertificateFingerprint = null;
                    Log.Warn("CA fingerprint does not match the one from the URL. " +
                             $"URL: {caFingerprint}, Controller: {fingerprint}\n" +
                             $"Full Certificate: {newCertificate}");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                Log.Info("CA fingerprint verified.");
            }

            // Runs only after the certificate is accepted. Any error while fetching the provider
            // leaves _identityProvider unchanged.
            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info(IdentityProviderName(identityProviderName, "found."));

            _identityProvider = identityProvider;

            return;
        }

        /// <summary>
        /// The current fingerprint is tried first, then the next one. For example, if the
        /// controller's fingerprint equals nextCaFingerprint but not caFingerprint, the result is
        /// true and matchingFingerprint is nextCaFingerprint. That lets a controller that has
        /// already rotated its CA be accepted.
        /// </summary>
        private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint, string nextCaFingerprint, out string matchingFingerprint)
        {
            if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            }
            matchingFingerprint = nextCaFingerprint;
            // An empty or null next fingerprint never matches, even if the controller fingerprint
            // is also empty.
            return !String.IsNullOrEmpty(nextCaFingerprint) && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Changes the controller to be used.
        /// </summary>
        /// <param name="controllerUrl">Controller url.</param>
        /// <param name="newCertificate">The new or existing valid certificate to connect to the new controller.</param>
        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            // The URL is stored before any network call. If certificate retrieval fails,
            // _controllerUrl still holds the new URL.
            _controllerUrl = controllerUrl;
            Log.Debug($"HostInfo '{controllerUrl}'");
            try
            {
                // A CertificateInvalidException thrown here skips the inner catch. The outer
                // handler below turns it into InvalidCertificateError without trying the next CA.
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi, _secureStorage, _requireCaInStorage);
                try
                {
                    // When no new certificate was retrieved, the certificate provider's current CA
                    // certificate is used instead.
                    _controllerApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException e)
                {
                    newCertificate = null;
                    // One fallback: only an invalid CA error whose migration to the next CA
                    // certificate succeeds continues. In that case the caller gets a null
                    // certificate and skips the fingerprint check.
                    if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException e)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. " +
                          $"Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException e)
            {
                // Status codes below 500 are read as the host not being a controller; for example,
                // 404 gives NotAController. A 503 falls through to InternalError.
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                // The raw I/O message is handed on in IOErrorMessageException instead of a fixed
                // display message.
                throw new IOErrorMessageException(e.Message);
            }
        }

        private IdentityProviders.IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                // A null result means the controller does not know the name. It is reported as an
                // invalid identity provider, not as a connection problem.
                ProviderNameObject providerObject = _controllerApi.FetchIdentityProviderByName(identityProviderName);
                if (providerObject == null)
                {
                    Log.Info(IdentityProviderName(identityProviderName, "could not be found."));
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }
                return IdentityProviders.IdentityProvider.CreateDefaultProviderFromContract(providerObject);
            }
            catch (HttpException e)
            {
                // Same status split as in SetNewController: below 500 means not a controller, 500
                // and above means an internal error.
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected " +
                              $"with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <inheritdoc />
        public async System.Threading.Tasks.Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            // Only the URL is checked here, because the provider comes from the login data on the
            // next line. A null IdentityProvider in loginData would fail at the log call.
            IsOperationValid();
            _identityProvider = loginData.IdentityProvider;
            Log.Info($"Logging in using '{_identityProvider.Name}'.");

            try
            {
                // The order matters: the entitlement request relies on the claims token from the
                // first step, and the VPN step checks the provider state that login set.
                await LoginControllerAsync(loginData, displayMessages).ConfigureAwait(false);
                await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
                await UpdateVpnTokenAsync().ConfigureAwait(false);
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (CollectiveFailoverPendingException)
            {
                Log.Info("Login aborted due to collective failover during token retrieval.");
                CleanLoginTokens();
                throw;
            }
            catch (ErrorMessageException)
            {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. " +
                          $"Details: {e.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                CleanLoginTokens();
                // The certificate error's own message becomes the display text.
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Validates the OTP against the seed in the login data, then runs the same entitlement and
        /// VPN steps as LoginAsync. Unlike LoginAsync, it needs both URL and provider to be already
        /// set.
        /// </summary>
        public async System.Threading.Tasks.Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
        {
            // HTTP, argument and format errors are stored here and mapped by the switch after the
            // try. If none was stored, the switch matches nothing and the method returns normally.
            Exception caughtException = null;
            try
            {
                IsOperationValid(true);
                var response = await _controllerApi.ValidateOnBoardingOtpAsync(_identityProvider,
                                                                               loginData.OnBoardingOtpSeed,
                                                                               otp, isCanceled).ConfigureAwait(false);
                // A null response is allowed here; it simply adds no password warning.
                AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);
                await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
                await UpdateVpnTokenAsync().ConfigureAwait(false);
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // For SAML providers, the original NoEntitlementException passes through. Other
                // providers get the no-entitlement display message. No failover is raised in
                // either case.
                if (loginData.IdentityProvider is IdentityProviders.SamlProvider) { throw; }
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. " +
                          $"Details: {e.Message}]");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " + e.Message);
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                caughtException = e;
            }
            catch (ArgumentException e)
            {
                caughtException = e;
            }
            catch (FormatException e)
            {
                caughtException = e;
            }

            // Each stored error raises a failover first, so a pending failover replaces the
            // display message. Since ArgumentException also covers ArgumentNullException, both get
            // the contact-administrator text with the exception message attached.
            switch (caughtException)
            {
                case HttpException e:
                    await TriggerFailoverAsync().ConfigureAwait(false);
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                case ArgumentException e:
                    await TriggerFailoverAsync().ConfigureAwait(false);
                    throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + $" ({e.Message})");
                case FormatException e:
                    Log.Error($"JSON parsing error. {e}");
                    await TriggerFailoverAsync().ConfigureAwait(false);
                    throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <inheritdoc />
        public async System.Threading.Tasks.Task<Components.Controller.Contracts.ProviderNameObject> GetProviderDetailsAsync(string providerName)
        {
            // The fetch itself is synchronous; the method is async only so failover can be awaited
            // in the handlers.
            try
            {
                Log.Info("Fetching provider details for '" + providerName + "'.");
                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (CertificateInvalidException e)
            {
                // After a successful migration to the next CA, the fetch is retried once. The
                // retry sits outside the try, so its exceptions reach the caller unmapped.
                if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    // Unlike the other handlers here, a certificate failure raises no failover.
                    throw new IOErrorMessageException(e.Message);
                }

                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Fetch controller login tokens using the specified identity provider.
        /// </summary>
        /// <param name="loginData">Login data including the identity provider.</param>
        private async System.Threading.Tasks.Task LoginControllerAsync([System.Diagnostics.CodeAnalysis.NotNull] LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            // Each call starts a fresh claims-token login, so login tokens left by the certificate
            // provider are cleared first.
            Log.Info($"Authenticating for the first time. {loginData.IdentityProvider.Name}");

            _certificateProvider.CleanLoginTokens();

            Types.PostAuthenticationResponse response;
            try
            {
                response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                // A null response throws ArgumentNullException, which derives from
                // ArgumentException. The ArgumentException handler below catches it, raises
                // failover and shows the contact-administrator message.
                if (response == null)
                    throw new System.ArgumentNullException(nameof(response));
                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (CertificateInvalidException e)
            {
                // Anything other than an invalid CA error whose next-CA migration succeeds is
                // rethrown unchanged. LoginAsync then turns it into the certificate's message.
                if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw;
                }

                // Exceptions from this single retry are not handled by the sibling catch clauses
                // below. They reach LoginAsync unchanged. An empty response shows the
                // contact-administrator message, without failover.
                var nextCaResponse = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                if (nextCaResponse == null)
                    throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
                AddPasswordWarningUserActionIfNeeded(loginData, nextCaResponse.PasswordWarning);
            }
            catch (HttpSeeOtherException)
            {
                // Listed first so a see-other response goes up unchanged rather than through a
                // broader HTTP handler.
                throw;
            }
            catch (HttpNotAcceptableException e)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                // A not-acceptable status is treated as an API version mismatch. LoginAsync turns
                // it into the API-incompatible message.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                // The provider's token is discarded so the next attempt must log in again. This
                // path raises no failover, because bad credentials are not a controller fault.
                _identityProvider.DiscardToken(true);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException e)
            {
                // The precondition-failed body is parsed as an on-boarding error. OtpRequired
                // decides between asking for an OTP and reporting a failed on-boarding.
                var error = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body, null);
                if (error.OtpRequired)
                {
                    throw new OnBoardingOtpException
                    {
                        OtpMessage = error.OtpMessage,
                        Username = error.Username,
                    };
                }

                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. {error.Message}");
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                // Cryptographic failures keep their own message and raise no failover.
                throw new ErrorMessageException(e.Message);
            }
            catch (ArgumentException e)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + $" ({e.Message})");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Password warnings are queued as consumables on the login data instead of being shown
        /// here. A null contract adds nothing.
        /// </summary>
        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, Components.Controller.Contracts.PasswordWarningContract passwordWarning)
        {
            if (passwordWarning != null)
            {
                loginData.Consumables.Add(new Types.PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
            }
        }

        /// <summary>
        /// Retrieve entitlement tokens using the claims token.
        /// </summary>
        /// <param name="loginData">Login data including the authorization data for the entitlement token to use.</param>
        private async System.Threading.Tasks.Task RetrieveEntitlementTokenAsync(LoginData loginData)
        {
            // Needs the identity provider as well. In LoginAsync this holds once
            // LoginData.IdentityProvider has been assigned.
            IsOperationValid(true);
            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                AuthorizationData authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);

                // At least one token counts as success. An empty list throws
                // NoEntitlementException, which none of this method's handlers catch, so it
                // reaches the caller.
                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    UpdateLoginData(loginData, authorizationData);
                    return;
                }

                Log.Info("No entitlement token could be retrieved during login.");
                throw new NoEntitlementException();
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                          $" Reason: {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpLicenseException e)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
            catch (InvalidClaimsTokenException e)
            {
                // An invalid claims token raises no failover; the user gets the
                // invalid-claims-token message.
                Log.Warn($"Claims token update failed: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Update the login data with the information retrieved using the entitlement tokens.
        /// </summary>
        /// <param name="loginData">Login data to update.</param>
        /// <param name="authorizationData">Authorization data obtained with the entitlement tokens.</param>
        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            // An empty or missing message of the day adds no consumable. Otherwise a full-screen
            // notice is queued with the controller host.
            if (!String.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(
                        Types.MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host,
                                                           authorizationData.MessageOfTheDay));
            }

            // Null when the response has no client settings, which leaves ForceKeepMeSignedIn
            // unset.
            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        /// <summary>
        /// Update the vpn certificate.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateVpnTokenAsync()
        {
            IsOperationValid(true);
            try
            {
                Log.Info("Updating vpn certificate.");
                // A false result, as opposed to an exception, becomes the generic login-failed
                // message with no failover.
                if (!_controllerApi.UpdateVpnCertificate())
                {
                    Log.Info("Vpn certificate could not be retrieved during login.");
                    throw new ErrorMessageException(DisplayMessages.LoginFailed);
                }

                Log.Debug("Successfully retrieved vpn certificate during login.");
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                          $" Reason: {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <inheritdoc />
        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
        }

        private static bool IsMobile
        {
            get
            {
                // Mobile platforms use the system resolver instead of the DnsClient library.
                return OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
            }
        }

        /// <summary>
        /// Returns true if the controller host's name can be resolved in time, and false on any
        /// failure. It never throws: with no controller URL, the lookup fails and the catch returns
        /// false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> IsDnsResponsive()
        {
            if (IsMobile)
            {
                return await HandleMobileIsDnsResponsive();
            }
            try
            {
                LookupClient client = new LookupClient();

                // Query A record
                DnsClient.DnsQuestion question = new DnsClient.DnsQuestion(_controllerUrl.Url.Host, QueryType.A, QueryClass.IN);

                // The cache is turned off so a stale cached answer cannot hide a DNS server that
                // no longer responds.
                var options = new DnsClient.DnsQueryAndServerOptions
                {
                    UseCache = false,
                    Timeout = _dnsResponseTimeout
                };

                // Any completed query counts as responsive. The answer records are not checked.
                await client.QueryAsync(question, options);
                return true;
            }
            catch (Exception e)
            {
                Log.Debug($"DNS lookup failed: {e.Message}");
                return false;
            }
        }

        private async System.Threading.Tasks.Task<bool> HandleMobileIsDnsResponsive()
        {
            // With no controller URL or host, this returns false without a lookup.
            string dnsString = _controllerUrl?.Url?.Host;

            if (string.IsNullOrWhiteSpace(dnsString))
            {
                return false;
            }

            try
            {
                // Add timeout via cancellation token
                using var cancellationTokenSource = new System.Threading.CancellationTokenSource(_dnsResponseTimeout);
                // When the timeout token cancels the lookup, the resulting exception is caught
                // below and reported as false.
                var hostAddresses = await System.Net.Dns.GetHostAddressesAsync(dnsString, cancellationTokenSource.Token).ConfigureAwait(false);

                // Return true if we got any addresses
                return hostAddresses != null && hostAddresses.Length > 0;
            }
            catch (Exception e)
            {
                Log.Debug($"DNS resolution failed for host '{dnsString}': {e.Message}");
                return false;
            }
        }

        /// <inheritdoc />
        public void CleanUp()
        {
            // Tokens are cleared first; then the URL and provider are reset, so any later login
            // step throws until InitializeController runs again.
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Disposing only runs CleanUp, so a disposed instance can still be initialized again.
            CleanUp();
        }

        #region Resources
        /// <summary>
        /// Builds log text from the provider name and a status suffix, such as "found." or "could
        /// not be found.".
        /// </summary>
        private string IdentityProviderName(string identityProviderName, string suffix)
            => $"Identity Provider {identityProviderName} {suffix}";
        #endregion
    }
}
