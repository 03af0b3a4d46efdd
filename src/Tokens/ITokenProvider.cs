namespace Shared.Client.Tokens;

/// <summary>
/// Keeps the tokens that the controller API obtains.
/// </summary>
public interface ITokenProvider
{
    string ClaimsToken { get; set; }
    AuthorizationData AuthorizationData { get; set; }
}
