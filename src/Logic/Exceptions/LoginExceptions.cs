using System;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The login is aborted because a collective failover takes over.
/// </summary>
public class CollectiveFailoverPendingException : Exception;

/// <summary>
/// The controller granted no entitlement token.
/// </summary>
public class NoEntitlementException : Exception;

/// <summary>
/// The claims token is missing or was refused.
/// </summary>
public class InvalidClaimsTokenException(string message) : Exception(message);

/// <summary>
/// The controller's API version is not compatible with this client.
/// </summary>
public class ApiVersionIncompatibleException(string message, Exception inner) : Exception(message, inner);

/// <summary>
/// The user must enrol an OTP seed before the on-boarding can finish.
/// </summary>
public class OnBoardingOtpException : Exception
{
    public string OtpMessage { get; set; }
    public string Username { get; set; }
}
