using System.Text.Json;
using System.Text.Json.Serialization;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>One source of truth for JSON options: web defaults with enums written as strings.</summary>
public static class Json
{
    /// <summary>
    /// Built once and shared: reusing one options instance lets the serializer cache type metadata
    /// instead of rebuilding it per call.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Build();

    private static JsonSerializerOptions Build() => new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
