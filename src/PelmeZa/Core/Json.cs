/*
 * Provides one shared set of System.Text.Json options, so that parsing and writing use snake_case
 * property names, match names without regard to case, accept numbers sent as strings, and leave
 * null properties out of the output. Parse and Write are thin wrappers over JsonSerializer that
 * use these options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeZa.Core;

/// <summary>JSON-Regeln: snake_case, null weg, Zahlen als Text OK.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static T? Parse<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Options);

    public static string Write(object o) => JsonSerializer.Serialize(o, Options);
}
