/*
 * Turns a JSON array of integer module values into a ModuleId list. It throws
 * InvalidOperationException for blank input, a non-array root, or any element that is not an Int32
 * number, and JsonException for invalid JSON.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Lordadex.Licensing;

public static class LicenseCallHomeModuleMapper
{
    public static IReadOnlyList<ModuleId> ParseModules(string enabledModulesJson)
    {
        if (string.IsNullOrWhiteSpace(enabledModulesJson))
        {
            throw new InvalidOperationException("Enabled modules JSON is missing.");
        }

        using var document = JsonDocument.Parse(enabledModulesJson);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("Enabled modules JSON must be an array.");
        }

        var modules = new List<ModuleId>();
        foreach (var item in document.RootElement.EnumerateArray())
        {
            // Strings such as "1" and fractions such as 2.5 both throw here rather than being
            // skipped.
            if (item.ValueKind != JsonValueKind.Number
                || !item.TryGetInt32(out var value))
            {
                throw new InvalidOperationException("Enabled modules JSON for Lordadex must contain numeric module values.");
            }

            // Undefined values and Unknown are dropped silently. Duplicates are kept in their
            // original order.
            if (Enum.IsDefined(typeof(ModuleId), value) && (ModuleId)value != ModuleId.Unknown)
            {
                modules.Add((ModuleId)value);
            }
        }

        return modules;
    }
}
