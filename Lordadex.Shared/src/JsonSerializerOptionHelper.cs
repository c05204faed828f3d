using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lordadex.Shared;

// Central JSON serialization options: case-insensitive property matching, indented output,
// and enums written as camelCase strings.
public static class JsonSerializerOptionHelper
{
    /// <summary>
    /// The enum converter takes and writes camelCase names, and its true flag also lets plain
    /// integer values be read.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.General)
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
    };

    /// <summary>
    /// Only case-insensitive matching, with compact output and enums kept as numbers.
    /// </summary>
    public static readonly JsonSerializerOptions PropertyNameCaseInsensitive = new(JsonSerializerDefaults.General)
    {
        PropertyNameCaseInsensitive = true
    };
}
