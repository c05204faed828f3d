using System.Reflection;
using Lordadex.Data;

namespace Lordadex.Domain;

/// <summary>
/// Common base of the services: holds the factory that every call opens its own context from.
/// </summary>
public abstract class BaseService(ILordadexDbFactory dbFactory)
{
    protected ILordadexDbFactory DbFactory { get; } = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));

    /// <summary>
    /// Reads the first of the named properties that the object has and that holds a non-blank
    /// value, as text; null when the object is null or none of them holds one.
    /// </summary>
    protected static string? GetString(object? source, params string[] names)
    {
        if (source is null)
        {
            return null;
        }

        foreach (var name in names)
        {
            var value = source.GetType()
                .GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?
                .GetValue(source)?
                .ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }
}

public static class PathRedactionExtensions
{
    /// <summary>The path's file name only, as <see cref="Lordadex.Logging.LogSanitizer.RedactPath"/> gives it.</summary>
    public static string RedactPath(this string? path) => Lordadex.Logging.LogSanitizer.RedactPath(path);
}
