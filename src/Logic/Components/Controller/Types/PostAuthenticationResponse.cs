using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// The controller's answer to an authentication.
    /// </summary>
    public class PostAuthenticationResponse
    {
        /// <summary>
        /// Null unless the user's password expires soon.
        /// </summary>
        public PasswordWarningContract PasswordWarning { get; set; }
    }
}
