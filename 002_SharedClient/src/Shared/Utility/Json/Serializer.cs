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
}
