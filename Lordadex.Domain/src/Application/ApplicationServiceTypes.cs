/*
 * Declares thirteen records with no members. Each is a distinct type name only, and any two
 * instances of the same one compare equal, because record equality has no fields to compare.
 */
namespace Lordadex.Domain.Application;

// Types that only the signatures of interfaces with no implementation here name.

public sealed record ApplicationOption;

public sealed record ApplicationGridItem;

public sealed record ApplicationDetails;

public sealed record ApplicationSummary;

public sealed record ApplicationSubmissionReadiness;

public sealed record ApplicationSubmissionRequest;

public sealed record ApplicationMatchAnalysisState;

public sealed record ApplicationMatchAnalysisResult;

public sealed record ApplicationLetterSuggestionContext;

public sealed record ApplicationLetterCompetenceOption;

public sealed record ApplicationLetterDraftState;

public sealed record ApplicationLetterGenerateRequest;

public sealed record ApplicationLetterGenerateResult;
