using System;
using System.Text.Json;

namespace Shared.Utility.Json;

public static class Serializer
{
    private static readonly JsonSerializerOptions DefaultOptions = new() { IncludeFields = true };

    /// <summary>
    /// Reads an object from JSON, with the default options when none are given; malformed JSON
    /// throws FormatException.
    /// </summary>
    public static T ToObject<T>(string json, JsonSerializerOptions options)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, options ?? DefaultOptions);
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }
}
