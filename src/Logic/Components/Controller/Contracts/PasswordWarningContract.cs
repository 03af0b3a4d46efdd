using System;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The controller's warning that the user's password expires soon.
    /// </summary>
    public class PasswordWarningContract
    {
        public string Message { get; set; }
        public DateTimeOffset Expires { get; set; }
    }
}
