using System;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Tells the user that the password expires soon.
    /// </summary>
    public class PasswordWarningConsumable(string message, DateTimeOffset expires) : IConsumable
    {
        public string Message { get; } = message;
        public DateTimeOffset Expires { get; } = expires;
    }

    /// <summary>
    /// The controller's message of the day.
    /// </summary>
    public class MotdConsumable : IConsumable
    {
        public string Host { get; private init; }
        public string Message { get; private init; }
        public bool FullScreen { get; private init; }

        /// <summary>
        /// The message of the day of a controller host, shown full screen.
        /// </summary>
        public static MotdConsumable GetFullScreen(string host, string message) =>
            new() { Host = host, Message = message, FullScreen = true };
    }
}
