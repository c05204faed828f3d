using Lordadex.Licensing;

namespace Lordadex.Domain.Licensing;

/// <summary>
/// Domain-facing view of module limits.
/// </summary>
public interface ILicenseLimitService
{
    /// <summary>
    /// Limit per module as held by the licence manager.
    /// </summary>
    global::Lordadex.Licensing.LicenseManager.ModuleLimit GetLimit(ModuleId module);
}
