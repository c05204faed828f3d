/*
 * Reads and writes per-module limit overrides as one JSON object keyed by module name, by default
 * in limits.json under the local application data folder. LoadOverrides maps the keys back to
 * ModuleId and returns an empty map when the file is missing or unreadable; SaveOverrides writes
 * the keys as enum names.
 */
using System.Text.Json;
using Lordadex.SharedResources;

namespace Lordadex.Licensing;

public static class LicenseLimitsConfig
{
    public sealed record LimitOverride(int? MaxItems, long? MaxBytes);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Creates the target folder as a side effect, even when the caller passes folderPath.
    /// </summary>
    public static string GetDefaultPath(string? folderPath = null)
    {
        var targetFolder = folderPath ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Resource1.Companyname,
            Resource1.Appname);
        Directory.CreateDirectory(targetFolder);
        return System.IO.Path.Combine(targetFolder, "limits.json");
    }

    public static Dictionary<ModuleId, LimitOverride> LoadOverrides(string? path = null)
    {
        var target = path ?? GetDefaultPath();
        if (!File.Exists(target))
        {
            return [];
        }

        try
        {
            var json = File.ReadAllText(target);
            var parsed = JsonSerializer.Deserialize<Dictionary<string, LimitOverride>>(json, JsonOptions);
            var result = new Dictionary<ModuleId, LimitOverride>();

            if (parsed is not null)
            {
                foreach (var pair in parsed)
                {
                    // Keys that name no ModuleId, such as "foo", are skipped. If two keys match
                    // the same id ignoring case, the later one wins.
                    if (Enum.TryParse<ModuleId>(pair.Key, ignoreCase: true, out var id))
                    {
                        result[id] = pair.Value;
                    }
                }
            }

            return result;
        }
        catch
        {
            // Any read or parse failure gives no overrides instead of an exception.
            return [];
        }
    }

    public static void SaveOverrides(
        Dictionary<ModuleId, LimitOverride> overrides,
        string? path = null)
    {
        var target = path ?? GetDefaultPath();
        var serializable = new Dictionary<string, LimitOverride>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in overrides)
        {
            // Enum names round-trip through the case-insensitive parse in LoadOverrides.
            serializable[pair.Key.ToString()] = pair.Value;
        }

        var json = JsonSerializer.Serialize(serializable, JsonOptions);
        Directory.CreateDirectory(Path.GetDirectoryName(target) ?? string.Empty);
        File.WriteAllText(target, json);
    }
}
