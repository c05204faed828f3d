/*
 * Declares the application operations other code calls. These cover option lists and a grid, a
 * check on whether a job posting already has an application, a create limit, draft lookup or
 * creation for a posting, create, read, update and delete by Guid, submission readiness and
 * registration, and read-only lists of an application's linked documents, stages, interviews, case
 * tasks and salary negotiations. Only some methods take a CancellationToken.
 */
using System.Threading;
using System.Threading.Tasks;
using Lordadex.Contracts.application;
using Lordadex.Contracts.casetask;
using Lordadex.Contracts.documents;
using Lordadex.Contracts.interviewlog;
using Lordadex.Contracts.salarynegotiation;
using Lordadex.Data.Entities;

namespace Lordadex.Domain.Application
{
	public interface IApplicationService
	{
        Task<ApplicationOption[]> GetApplicationOptionsAsync(CancellationToken ct = default);

        /// <summary>
        /// outcome is typed as object and may be null, so any value or none can travel with the new
        /// status string.
        /// </summary>
        Task<bool> UpdateStatusAsync(System.Guid applicationId, string statusCurrent, object? outcome, CancellationToken ct = default);
        Task<System.Collections.Generic.IReadOnlyList<ApplicationGridItem>> GetApplicationGridAsync();

        Task<bool> HasApplicationForJobPostingAsync(System.Guid jobPostingId, CancellationToken ct = default);

        Task<bool> CanCreateApplicationAsync(CancellationToken ct = default);

        /// <summary>
        /// The result is a plain, non-nullable Guid for the given job posting.
        /// </summary>
        Task<System.Guid> GetOrCreateDraftApplicationForJobPostingAsync(System.Guid jobPostingId, CancellationToken ct = default);

        Task<ApplicationDetails> GetApplicationDetailsAsync(System.Guid applicationId);

        /// <summary>
        /// The global:: prefix is needed because, inside the Lordadex.Domain.Application namespace,
        /// the bare name Application would resolve to that namespace and not to the entity type.
        /// </summary>
        Task<global::Lordadex.Data.Entities.Application> GetApplicationAsync(System.Guid applicationId);
        Task<System.Guid> CreateApplicationAsync(global::Lordadex.Data.Entities.Application entity);
        Task<bool> UpdateApplicationAsync(global::Lordadex.Data.Entities.Application edited);
        Task<bool> DeleteApplicationAsync(System.Guid applicationId);
        Task<ApplicationSummary> GetApplicationSummaryAsync(System.Guid applicationId);
        /// <summary>
        /// today is passed in as a DateOnly and not read from a clock, so readiness is judged
        /// against whatever date the caller supplies.
        /// </summary>
        Task<ApplicationSubmissionReadiness> GetSubmissionReadinessAsync(System.Guid applicationId, System.DateOnly today, CancellationToken ct = default);
        Task<bool> RegisterSubmissionAsync(ApplicationSubmissionRequest request, CancellationToken ct = default);
        Task<System.Collections.Generic.IReadOnlyList<LinkedDocumentDto>> GetLinkedDocumentsAsync(System.Guid applicationId);
        Task<System.Collections.Generic.IReadOnlyList<StageHistoryDto>> GetStageHistoryAsync(System.Guid applicationId);
        Task<System.Collections.Generic.IReadOnlyList<InterviewDto>> GetInterviewsAsync(System.Guid applicationId);
        Task<System.Collections.Generic.IReadOnlyList<CaseTaskDto>> GetCaseTasksAsync(System.Guid applicationId);
        Task<System.Collections.Generic.IReadOnlyList<SalaryDto>> GetSalaryNegotiationsAsync(System.Guid applicationId);
    }
}
