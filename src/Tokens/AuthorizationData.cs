using System.Collections.Generic;

namespace Shared.Client.Tokens;

/// <summary>
/// What the controller grants with the entitlement tokens.
/// </summary>
public class AuthorizationData
{
    public List<string> Tokens { get; set; } = new();
    public string MessageOfTheDay { get; set; }
    public ClientSettings ClientSettings { get; set; }
}

/// <summary>
/// Settings that the controller imposes on the client.
/// </summary>
public class ClientSettings
{
    public bool KeepMeSignedIn { get; set; }
}
