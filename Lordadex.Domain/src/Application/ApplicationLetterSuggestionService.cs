/*
 * Contracts for AI-assisted letters: load context for an application, generate a draft from a
 * request, and save draft state, alongside a lookup returning an optional default CV document id.
 */
using System.Text.Json;
using Lordadex.Domain.Ai;

namespace Lordadex.Domain.Application;

public interface IAiCvPreferenceService
{
    Guid? GetDefaultCvDocumentId();
}

public interface IApplicationLetterSuggestionService
{
    bool IsAiEnabled { get; }

    bool IsAiConfigured { get; }

    Task<ApplicationLetterSuggestionContext> GetContextAsync(Guid applicationId, CancellationToken ct = default);

    Task<ApplicationLetterGenerateResult> GenerateDraftAsync(
        Guid applicationId,
        ApplicationLetterGenerateRequest request,
        CancellationToken ct = default);

    Task SaveDraftAsync(Guid applicationId, ApplicationLetterDraftState state, CancellationToken ct = default);
}
