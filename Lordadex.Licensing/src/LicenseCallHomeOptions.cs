/*
 * Holds the call-home settings, bound from JSON by exact property names with defaults for the
 * optional ones. TryValidate collects every issue instead of stopping at the first, and treats an
 * inactive configuration as valid without checking anything else. With produces a modified copy
 * because all properties are init-only.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lordadex.Licensing;

public sealed class LicenseCallHomeOptions
{
    [JsonPropertyName("Enabled")]
    public bool Enabled { get; init; }

    [JsonPropertyName("Mode")]
    public LicenseCallHomeMode Mode { get; init; }

    [JsonPropertyName("BaseUrl")]
    public string BaseUrl { get; init; } = string.Empty;

    [JsonPropertyName("VerifyTimeoutSeconds")]
    public int VerifyTimeoutSeconds { get; init; } = 5;

    [JsonPropertyName("MetadataRefreshHours")]
    public int MetadataRefreshHours { get; init; } = 24;

    [JsonPropertyName("LeaseCacheFileName")]
    public string LeaseCacheFileName { get; init; } = "briravel-lease.json";

    [JsonPropertyName("InstallationIdFileName")]
    public string InstallationIdFileName { get; init; } = "installation-id.json";

    /// <summary>
    /// Matches the early-return condition in TryValidate, so an inactive configuration is never
    /// rejected.
    /// </summary>
    public bool IsActive => Enabled && Mode != LicenseCallHomeMode.Disabled;

    public bool TryValidate(out IReadOnlyList<LicenseCallHomeConfigIssue> issues)
    {
        var list = new List<LicenseCallHomeConfigIssue>();
        // When inactive, fields such as an empty BaseUrl or a zero timeout are not checked.
        if (!Enabled || Mode == LicenseCallHomeMode.Disabled)
        {
            issues = list;
            return true;
        }

        // BaseUrl must be an absolute https URI. A relative URI and an http URI both add
        // BaseUrlInvalid, and it is added only once.
        if (string.IsNullOrWhiteSpace(BaseUrl)
            || !Uri.TryCreate(BaseUrl, UriKind.Absolute, out var baseUri))
        {
            list.Add(LicenseCallHomeConfigIssue.BaseUrlInvalid);
        }
        else if (!string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            list.Add(LicenseCallHomeConfigIssue.BaseUrlInvalid);
        }

        // The range is inclusive: values from 1 to 300 pass, while 0 and 301 fail.
        if (VerifyTimeoutSeconds is < 1 or > 300)
        {
            list.Add(LicenseCallHomeConfigIssue.VerifyTimeoutInvalid);
        }

        // The range is inclusive from 1 to 720 hours, so 720 hours (30 days) is the largest
        // accepted value.
        if (MetadataRefreshHours is < 1 or > 720)
        {
            list.Add(LicenseCallHomeConfigIssue.MetadataRefreshInvalid);
        }

        if (string.IsNullOrWhiteSpace(LeaseCacheFileName))
        {
            list.Add(LicenseCallHomeConfigIssue.LeaseCacheFileNameMissing);
        }

        if (string.IsNullOrWhiteSpace(InstallationIdFileName))
        {
            list.Add(LicenseCallHomeConfigIssue.InstallationIdFileNameMissing);
        }

        issues = list;
        return issues.Count == 0;
    }

    /// <summary>
    /// A null argument keeps the current value, so this method cannot set a string property to
    /// null.
    /// </summary>
    public LicenseCallHomeOptions With(
        bool? enabled = null,
        LicenseCallHomeMode? mode = null,
        string? baseUrl = null,
        int? verifyTimeoutSeconds = null,
        int? metadataRefreshHours = null,
        string? leaseCacheFileName = null,
        string? installationIdFileName = null)
        => new()
        {
            Enabled = enabled ?? Enabled,
            Mode = mode ?? Mode,
            BaseUrl = baseUrl ?? BaseUrl,
            VerifyTimeoutSeconds = verifyTimeoutSeconds ?? VerifyTimeoutSeconds,
            MetadataRefreshHours = metadataRefreshHours ?? MetadataRefreshHours,
            LeaseCacheFileName = leaseCacheFileName ?? LeaseCacheFileName,
            InstallationIdFileName = installationIdFileName ?? InstallationIdFileName
        };
}
