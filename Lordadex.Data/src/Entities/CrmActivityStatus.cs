namespace Lordadex.Data.Entities;

/// <summary>
/// For kontakter/aktiviteter som har opp-datoer OPEN kan bety "trengs oppfølging".
/// </summary>
public enum CrmActivityStatus
{
    /// <summary>
    /// OPEN is 0, so an unset status reads as open.
    /// </summary>
    OPEN,
    DONE,
    CANCELLED
}
