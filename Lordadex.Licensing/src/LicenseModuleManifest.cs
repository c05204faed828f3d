using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lordadex.Licensing;

/// <summary>
/// Builds the canonical generic license module manifest.
/// </summary>
public static class LicenseModuleManifest
{
    /// <summary>
    /// Camel-case names and indentation define the JSON the licensing service receives; changing
    /// either changes the wire format.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Creates the Lordadex manifest using Lordadex's local module registry.
    /// </summary>
    public static GenericLicenseManifest Create()
    {
        return new GenericLicenseManifest(
            ProtocolVersion: "1.0",
            Application: new ManifestApplication(
                Id: "lordadex",
                DisplayName: "Lordadex",
                Product: "Lordadex"),
            Modules: GetModules());
    }

    /// <summary>
    /// Lists every ModuleId except Unknown, ordered by numeric value so the manifest is stable across
    /// runs regardless of enum declaration order.
    /// </summary>
    public static IReadOnlyList<ManifestModule> GetModules()
    {
        List<ManifestModule> modules = new();
        modules.AddRange(
            Enum.GetValues<ModuleId>()
                .Where(module => module != ModuleId.Unknown)
                .OrderBy(module => (int)module)
                .Select(module => new ManifestModule(module.ToString(), (int)module)));
        return modules.AsReadOnly();
    }

    public static string CreateJson()
    {
        return JsonSerializer.Serialize(Create(), ManifestJsonOptions);
    }

    public sealed record GenericLicenseManifest(
        string ProtocolVersion,
        ManifestApplication Application,
        IReadOnlyList<ManifestModule> Modules);

    public sealed record ManifestApplication(
        string Id,
        string DisplayName,
        string Product);

    public sealed record ManifestModule(
        string Id,
        int Value);
}
