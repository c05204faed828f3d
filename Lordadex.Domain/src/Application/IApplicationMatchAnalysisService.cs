/*
 * Contract for application match analysis: reports AI readiness, returns the saved analysis for an
 * application, or generates a new one in a given language.
 */
using System.Text.Json;
using Lordadex.Domain;
using Lordadex.Domain.Ai;
using Microsoft.EntityFrameworkCore;

namespace Lordadex.Domain.Application;

public interface IApplicationMatchAnalysisService
{
    bool IsAiConfigured { get; }

    Task<ApplicationMatchAnalysisState> GetSavedAsync(Guid applicationId, CancellationToken ct = default);

    Task<ApplicationMatchAnalysisResult> GenerateAsync(
        Guid applicationId,
        string language,
        CancellationToken ct = default);
}
