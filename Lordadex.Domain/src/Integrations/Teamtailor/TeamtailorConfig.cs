/*
 * Holds the settings for the Teamtailor integration and checks them before use. TryValidate
 * reports every problem it finds as an enum value rather than stopping at the first, and
 * IsBaseUrlValid with IsLoopbackHost decides which base URLs pass. Properties are init-only, so
 * WithEnabled returns a changed copy instead of altering the current instance.
 */
namespace Lordadex.Domain.Integrations.Teamtailor;

public sealed class TeamtailorConfig
{
    /// <summary>
    /// Each value names one failed check for callers to turn into text; BaseUrlMissing and
    /// BaseUrlInvalid are never reported together.
    /// </summary>
    public enum TeamtailorConfigIssue
    {
        BaseUrlMissing,
        BaseUrlInvalid,
        ApiVersionMissing,
        ApiKeyMissing,
        TimeoutInvalid
    }

    public bool Enabled { get; init; }
    public string BaseUrl { get; init; } = "https://api.teamtailor.com";
    public string ApiVersion { get; init; } = "20240904";
    public string ApiKey { get; init; }
    public int TimeoutSeconds { get; init; } = 30;

    public bool TryValidate(out IReadOnlyList<TeamtailorConfigIssue> errors)
    {
        var issues = new List<TeamtailorConfigIssue>();
        // A disabled config passes with an empty list and none of the other checks run, so a
        // disabled config with no API key is still valid.
        if (!Enabled)
        {
            errors = issues;
            return true;
        }

        if (string.IsNullOrWhiteSpace(BaseUrl))
        {
            issues.Add(TeamtailorConfigIssue.BaseUrlMissing);
        }
        else if (!IsBaseUrlValid(BaseUrl))
        {
            issues.Add(TeamtailorConfigIssue.BaseUrlInvalid);
        }

        if (string.IsNullOrWhiteSpace(ApiVersion))
        {
            issues.Add(TeamtailorConfigIssue.ApiVersionMissing);
        }

        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            issues.Add(TeamtailorConfigIssue.ApiKeyMissing);
        }

        // The range is inclusive, so 0 and 301 fail while 1 and 300 pass.
        if (TimeoutSeconds < 1 || TimeoutSeconds > 300)
        {
            issues.Add(TeamtailorConfigIssue.TimeoutInvalid);
        }

        errors = issues;
        return issues.Count == 0;
    }

    public TeamtailorConfig WithEnabled(bool enabled)
    {
        return new TeamtailorConfig
        {
            Enabled = enabled,
            BaseUrl = BaseUrl,
            ApiVersion = ApiVersion,
            ApiKey = ApiKey,
            TimeoutSeconds = TimeoutSeconds
        };
    }

    private static bool IsBaseUrlValid(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && IsLoopbackHost(uri);
    }

    private static bool IsLoopbackHost(Uri uri)
    {
        if (uri.IsLoopback)
        {
            return true;
        }

        return System.Net.IPAddress.TryParse(uri.Host, out var ip)
               && System.Net.IPAddress.IsLoopback(ip);
    }
}
