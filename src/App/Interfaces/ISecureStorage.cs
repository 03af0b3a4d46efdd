namespace Shared.Client.App.Interfaces;

/// <summary>
/// The platform's secret store, such as the CA certificate accepted for a controller host.
/// </summary>
public interface ISecureStorage
{
    /// <summary>
    /// Returns the value stored under the key, or null when there is none.
    /// </summary>
    string Read(string key);

    /// <summary>
    /// Stores the value under the key, replacing any earlier one.
    /// </summary>
    void Write(string key, string value);
}
