/*
 * Declares CompetenceRow, a memberless record whose instances all compare equal.
 */
namespace Lordadex.Domain.Competence;

public sealed record CompetenceRow;
