/*
 * Declares CrmActivityRow, a memberless record whose instances all compare equal.
 */
namespace Lordadex.Domain.CrmActivity;

public sealed record CrmActivityRow;
