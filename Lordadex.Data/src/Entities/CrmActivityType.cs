namespace Lordadex.Data.Entities;

/// <summary>
/// Dette er den samme typen kontakter som jeg har registrert på nettverket mitt.
/// </summary>
public enum CrmActivityType
{
    /// <summary>
    /// NOTE is 0 and matches CrmActivity's default; values follow declaration order.
    /// </summary>
    NOTE,       // internt notat
    CALL,
    EMAIL,
    MEETING,
    TASK
}
