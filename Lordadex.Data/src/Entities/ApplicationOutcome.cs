/*
 * Final results an application can reach, held in Application.Outcome.
 */
namespace Lordadex.Data.Entities;

public enum ApplicationOutcome
{
    OFFER,
    REJECTED,
    WITHDRAWN
}
