/*
 * Declares salary negotiation access: grid rows, application options, nullable lookup by id, and
 * cancellable add, update and delete.
 */
using Lordadex.Contracts.salarynegotiation;
using Lordadex.Contracts.interviewlog;
using Lordadex.Contracts.application;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Domain.SalaryNegotiation
{
    public interface ISalaryNegotiationService
    {
        Task<IReadOnlyList<SalaryNegotiationRowDto>> GetRowsAsync(CancellationToken ct = default);
        /// <summary>
        /// Returns the same ApplicationOptionDto type as IInterviewLogService, so both share one
        /// option shape.
        /// </summary>
        Task<IReadOnlyList<ApplicationOptionDto>> GetApplicationOptionsAsync(CancellationToken ct = default);

        Task<global::Lordadex.Data.Entities.SalaryNegotiation?> GetByIdAsync(Guid id, CancellationToken ct = default);

        Task AddAsync(global::Lordadex.Data.Entities.SalaryNegotiation entity, CancellationToken ct = default);
        Task UpdateAsync(global::Lordadex.Data.Entities.SalaryNegotiation entity, CancellationToken ct = default);
        Task DeleteAsync(Guid id, CancellationToken ct = default);
    }
}
