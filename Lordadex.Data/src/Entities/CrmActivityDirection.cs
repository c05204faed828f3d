namespace Lordadex.Data.Entities;

/// <summary>
/// Retning på kontakten. NONE brukes for interne/administrative notater.
/// </summary>
public enum CrmActivityDirection
{
    /// <summary>
    /// NONE is 0, the value of an unset field and CrmActivity's explicit default.
    /// </summary>
    NONE,
    INBOUND,
    OUTBOUND
}
