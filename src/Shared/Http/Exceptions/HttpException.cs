using System;

namespace Shared.Http.Exceptions;

/// <summary>
/// A request answered with an HTTP error status.
/// </summary>
public class HttpException(int statusCode, string message, string body = null) : Exception(message)
{
    public int StatusCode { get; } = statusCode;

    /// <summary>
    /// The response body.
    /// </summary>
    public string Body { get; } = body;
}

public class HttpSeeOtherException(string message) : HttpException(303, message);

public class HttpUnauthorizedException(string message) : HttpException(401, message);

/// <summary>
/// The controller's answer when its user licences are used up.
/// </summary>
public class HttpLicenseException(string message) : HttpException(402, message);

public class HttpNotAcceptableException(string message) : HttpException(406, message);

/// <summary>
/// A 412, whose body carries the on-boarding state as JSON.
/// </summary>
public class HttpPreconditionFailedException(string message, string body) : HttpException(412, message, body);
