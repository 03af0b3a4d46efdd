/*
 * Plain JSON-bound options: a nullable stored-settings string and an auto-login flag, defaulting
 * to null and false.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection;

public class ReadyParams {
    [JsonPropertyName("storedSettingsBlob")]
    public string? StoredSettingsBlob = null;

    [JsonPropertyName("autoLogin")]
    public bool AutoLogin = false;
}
