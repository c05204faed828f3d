/*
 * Two record types with no members, for job posting import results.
 */
namespace Lordadex.Domain.Jobposting;

public sealed record JobPostingImportResult;

public sealed record JobPostingImportProfileCreationResult;
