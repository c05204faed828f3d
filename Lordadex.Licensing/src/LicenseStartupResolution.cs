/*
 * Immutable outcome of startup license resolution whose three factories fix the flag combinations:
 * only Denied sets StartupDenied and a reason code, and only UseServer sets UsedServerModules.
 */
namespace Lordadex.Licensing;

public sealed record LicenseStartupResolution(
    LicenseFile EffectiveLicense,
    LicenseStartupStatus Status,
    bool StartupDenied,
    bool UsedServerModules,
    string? FailureReasonCode)
{
    public static LicenseStartupResolution UseLocal(LicenseFile license, LicenseStartupStatus status)
        => new(license, status, false, false, null);

    public static LicenseStartupResolution UseServer(LicenseFile license, LicenseStartupStatus status)
        => new(license, status, false, true, null);

    /// <summary>
    /// The reason code comes before status here, unlike in the record's own parameter order.
    /// </summary>
    public static LicenseStartupResolution Denied(LicenseFile license, string reasonCode, LicenseStartupStatus status)
        => new(license, status, true, false, reasonCode);
}
