/*
 * Holds integration settings: a default provider plus one config per recruitment system, whose
 * Enabled flag decides which systems GetEnabledProviders reports.
 */
using System.Collections.Generic;
using System.Linq;
using Lordadex.Domain.Integrations.Teamtailor;
using Lordadex.Domain.Integrations.Webcruiter;

namespace Lordadex.Domain.Integrations;

public sealed class IntegrationsConfig
{
    public ExternalRecruitmentProvider DefaultProvider { get; init; } = ExternalRecruitmentProvider.Teamtailor;

    public TeamtailorConfig Teamtailor { get; init; } = new();

    public WebcruiterConfig Webcruiter { get; init; } = new();

    public IReadOnlyList<ExternalRecruitmentProvider> GetEnabledProviders()
    {
        var enabled = new List<ExternalRecruitmentProvider>();
        if(Teamtailor.Enabled)
            enabled.Add(ExternalRecruitmentProvider.Teamtailor);
        if(Webcruiter.Enabled)
            enabled.Add(ExternalRecruitmentProvider.Webcruiter);

        var result = new List<ExternalRecruitmentProvider>();
        // The result is sorted by enum value, the same ordering ExternalDocumentUploadService
        // uses, and it is empty when no flag is set.
        result.AddRange(enabled.Distinct().OrderBy(x => x));
        return result.AsReadOnly();
    }
}
