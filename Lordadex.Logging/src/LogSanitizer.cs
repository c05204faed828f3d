namespace Lordadex.Logging;

/// <summary>
/// Provides privacy-preserving log formatting helpers.
/// </summary>
public static class LogSanitizer
{
    /// <summary>
    /// Redacts a file-system path to only its file name component.
    /// </summary>
    /// <param name="path">Raw path value.</param>
    /// <returns>File name without directory information, or <c>[path]</c> when unavailable.</returns>
    public static string RedactPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "[path]";
        }

        // Returns only the last segment: "C:\Users\x\data.db" becomes "data.db". A path ending in
        // a separator yields an empty string.
        return Path.GetFileName(path);
    }

    /// <summary>
    /// Redacts free text values that could include personal or credential-bearing data.
    /// </summary>
    /// <param name="value">Raw text value.</param>
    /// <returns><c>[redacted]</c> when text is present; otherwise <see cref="String.Empty"/>.</returns>
    public static string RedactFreeText(string? value)
    {
        // Any non-blank text collapses to the same marker, so its length and content are not
        // recorded.
        if (!string.IsNullOrWhiteSpace(value))
        {
            return "[redacted]";
        }

        // Null, empty and whitespace-only input all return empty, so the caller cannot tell them
        // apart.
        return string.Empty;
    }

    /// <summary>
    /// Redacts URI/path-bearing values by stripping query, fragment, user-info, and path segments.
    /// </summary>
    /// <param name="value">Raw URI string.</param>
    /// <returns>
    /// A safe scheme-only representation (for example <c>https://example.com</c> or <c>file:[redacted]</c>),
    /// or <c>[uri]</c> when parsing fails.
    /// </returns>
    public static string RedactUri(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed))
        {
            return "[uri]";
        }

        // Non-web schemes such as file: or mailto: keep only the scheme, because their remainder
        // may be a local path or an address.
        if (!parsed.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !parsed.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return parsed.Scheme + ":[redacted]";
        }

        if (string.IsNullOrWhiteSpace(parsed.Host))
        {
            return parsed.Scheme + ":[redacted]";
        }

        // IdnHost gives the punycode form, so the host text stays ASCII. User info, path, query
        // and fragment are dropped.
        var host = parsed.Scheme + "://" + parsed.IdnHost;
        return parsed.IsDefaultPort ? host : $"{host}:{parsed.Port}";
    }

    /// <summary>
    /// Redacts a URI instance using <see cref="RedactUri(string?)"/>.
    /// </summary>
    /// <param name="value">URI value.</param>
    /// <returns>Sanitized URI representation.</returns>
    public static string RedactUri(Uri? value) => RedactUri(value?.AbsoluteUri);

    /// <summary>
    /// Returns exception type metadata only.
    /// </summary>
    /// <param name="exception">Exception instance.</param>
    /// <returns>Fully-qualified exception type name, or <c>[exception]</c> when unavailable.</returns>
    public static string RedactException(Exception? exception) => exception?.GetType().FullName ?? "[exception]";
}
