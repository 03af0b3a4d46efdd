using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The controller's identity-provider contract.
    /// </summary>
    public class ProviderNameObject
    {
        /// <summary>
        /// The type of a SAML provider.
        /// </summary>
        public const string SamlType = "saml";

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }
    }
}
