/*
 * Holds the texts shown to the user as compile-time constants. Because they are const, their
 * values are copied into every assembly that uses them, so a changed text takes effect there only
 * after that assembly is rebuilt.
 */
namespace Shared.Client.Resources;

/// <summary>
/// The texts shown to the user.
/// </summary>
public static class DisplayMessages
{
    public const string ApiIncompatibleError = "The controller's API version is not compatible with this client.";
    public const string ControllerConnectionError = "The connection to the controller has failed.";
    public const string InternalError = "An internal error has occurred on the controller.";
    public const string InvalidCertificateError = "The controller's certificate is not valid.";
    public const string InvalidClaimsToken = "Your sign-in is no longer valid. Please sign in again.";
    public const string InvalidIdentityProvider = "The identity provider could not be found on the controller.";
    public const string LicenseError = "No user license is left on the controller.";
    public const string LoginFailed = "The login has failed.";
    public const string NoEntitlementToken = "You are not entitled to access any resource.";
    public const string NotAController = "The host is not a controller.";
    public const string OnBoardingFailedError = "The on-boarding has failed.";
    public const string PleaseContactYourAdministrator = "Please contact your administrator.";
}
