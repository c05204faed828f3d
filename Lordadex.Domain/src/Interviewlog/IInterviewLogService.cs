/*
 * Declares interview log access: grid rows, application options, nullable lookup by id, and
 * cancellable add, update and delete.
 */
using Lordadex.Contracts.interviewlog;
using Lordadex.Contracts.application;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Domain.Interviewlog
{
    public interface IInterviewLogService
    {
        Task<IReadOnlyList<InterviewLogRowDto>> GetRowsAsync(CancellationToken ct = default);
        /// <summary>
        /// Returns ApplicationOptionDto, not the ApplicationOption array from
        /// IApplicationService.GetApplicationOptionsAsync, so the two option lists are different
        /// types.
        /// </summary>
        Task<IReadOnlyList<ApplicationOptionDto>> GetApplicationOptionsAsync(CancellationToken ct = default);

        Task AddAsync(global::Lordadex.Data.Entities.InterviewLog entity, CancellationToken ct = default);
        Task UpdateAsync(global::Lordadex.Data.Entities.InterviewLog entity, CancellationToken ct = default);
        Task DeleteAsync(Guid id, CancellationToken ct = default);
        Task<global::Lordadex.Data.Entities.InterviewLog?> GetByIdAsync(Guid id, CancellationToken ct = default);
    }
}
