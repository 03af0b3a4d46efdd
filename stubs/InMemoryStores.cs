// Stand-ins for the client program's secure storage and token store: both kept in memory.
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Stubs;

public class InMemorySecureStorage : ISecureStorage
{
    private readonly Dictionary<string, string> _values = new();

    public string Read(string key) => _values.GetValueOrDefault(key);

    public void Write(string key, string value) => _values[key] = value;
}

public class InMemoryTokenProvider : ITokenProvider
{
    public string ClaimsToken { get; set; }
    public AuthorizationData AuthorizationData { get; set; }
}
