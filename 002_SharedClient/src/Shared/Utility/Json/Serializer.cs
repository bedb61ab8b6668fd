using System.Text.Json;

namespace Shared.Utility.Json;

/// <summary>
/// JSON with System.Text.Json, the names the contracts' attributes give.
/// </summary>
public static class Serializer
{
    public static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    public static string ToJson(this object? value, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options);
    }

    /// <summary>
    /// The object the JSON text describes; JsonException when the text is not JSON of that shape.
    /// </summary>
    public static T ToObject<T>(this string json, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Deserialize<T>(json, options)!;
    }
}
