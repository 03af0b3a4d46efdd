/*
 * Binds a JSON body's camel-case keys to properties through explicit names, so renaming a property
 * keeps its key.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// The on-boarding state that the controller sends with a 412.
    /// </summary>
    public class OnBoardingRestErrorContract
    {
        [JsonPropertyName("message")]
        public string Message { get; set; }

        /// <summary>
        /// An absent otpRequired key leaves this false.
        /// </summary>
        [JsonPropertyName("otpRequired")]
        public bool OtpRequired { get; set; }

        [JsonPropertyName("otpMessage")]
        public string OtpMessage { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }
    }
}
