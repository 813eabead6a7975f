using System.Text.Json;

namespace Shared.Utility.Json;

/// <summary>
/// JSON with System.Text.Json: camelCase names, read case-insensitively.
/// </summary>
public static class Serializer
{
    private static readonly JsonSerializerOptions DefaultOptions = new(JsonSerializerDefaults.Web);

    public static string ToJson(object value, JsonSerializerOptions options = null)
    {
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options ?? DefaultOptions);
    }

    /// <summary>
    /// Reads <paramref name="json"/>; text that is not valid JSON for <typeparamref name="T"/> throws FormatException.
    /// </summary>
    public static T ToObject<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, DefaultOptions);
        }
        catch (Exception e) when (e is JsonException or ArgumentNullException or NotSupportedException)
        {
            throw new FormatException($"Invalid JSON for {typeof(T).Name}: {e.Message}", e);
        }
    }
}
