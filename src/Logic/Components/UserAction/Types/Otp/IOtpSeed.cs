namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The on-boarding OTP seed that the user enrols in an authenticator app.
/// </summary>
public interface IOtpSeed
{
    /// <summary>
    /// The secret that the user enters in the authenticator app.
    /// </summary>
    string Secret { get; }
}
