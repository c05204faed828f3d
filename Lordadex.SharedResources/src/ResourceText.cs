namespace Lordadex.SharedResources;

/// <summary>Simple string lookup for keys in <see cref="Resource1"/>.</summary>
public static class ResourceText
{
    /// <summary>Returns the localized string for <paramref name="key"/>, or <paramref name="fallback"/> if missing.</summary>
    public static string L(string key, string fallback) =>
        Resource1.ResourceManager.GetString(key, Resource1.Culture) ?? fallback;

    /// <summary>Returns the localized string for <paramref name="key"/>, or <paramref name="key"/> if missing.</summary>
    public static string T(string key) =>
        Resource1.ResourceManager.GetString(key, Resource1.Culture) ?? key;
}
