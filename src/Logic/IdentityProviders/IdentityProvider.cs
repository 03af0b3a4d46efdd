using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// An identity provider of the controller that the user signs in with.
/// </summary>
public class IdentityProvider
{
    public string Name { get; set; }

    /// <summary>
    /// The credential token that the user signs in with; the controller API sends it.
    /// </summary>
    public string Token { get; set; }

    /// <summary>
    /// Drops the credential token, so that the user must give it again.
    /// </summary>
    /// <param name="discard">False keeps the token.</param>
    public void DiscardToken(bool discard)
    {
        if (discard)
        {
            Token = null;
        }
    }

    /// <summary>
    /// A SamlProvider for a SAML contract, else an IdentityProvider, named after the contract.
    /// </summary>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
    {
        IdentityProvider provider = contract.Type == ProviderNameObject.SamlType ? new SamlProvider() : new IdentityProvider();
        provider.Name = contract.Name;
        return provider;
    }
}

/// <summary>
/// An identity provider that signs in through SAML.
/// </summary>
public class SamlProvider : IdentityProvider;
