using Lordadex.Licensing;

namespace Lordadex.Domain.Licensing;

/// <summary>
/// Module limits of the given licence, as <see cref="LicenseManager.GetEffectiveLimit(ModuleId, LicenseFile?)"/>
/// gives them; with no licence given the trial limits apply.
/// </summary>
public sealed class LicenseLimitService(LicenseFile? license = null) : ILicenseLimitService
{
    public LicenseManager.ModuleLimit GetLimit(ModuleId module) => LicenseManager.GetEffectiveLimit(module, license);
}
