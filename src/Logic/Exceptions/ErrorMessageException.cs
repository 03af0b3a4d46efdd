using System;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// An error whose message is shown to the user.
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message) : base(message)
    {
    }

    public ErrorMessageException(string message, int statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// The HTTP status code behind the error, 0 when none was given.
    /// </summary>
    public int StatusCode { get; }
}

/// <summary>
/// An error shown to the user after the connection to the controller has failed.
/// </summary>
public class IOErrorMessageException(string message) : ErrorMessageException(message);
