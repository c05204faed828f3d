/*
 * One string key/value metadata pair; neither has a usable default, so callers must set both.
 */
namespace Lordadex.Data.Entities;

public sealed class AppMetadata
{
    public string Key { get; set; } = default!;   // e.g. schema_version, created_by_version
    public string Value { get; set; } = default!;
}
