/*
 * Declares case task persistence in two parallel sets: one set returns ids, entities or bools
 * without cancellation, the other takes a CancellationToken and returns plain Tasks. A list query
 * is also included.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lordadex.Data.Entities;

namespace Lordadex.Domain.CaseTask
{
    public interface ICaseTaskService
    {
        Task<global::Lordadex.Data.Entities.CaseTask?> GetCaseTaskAsync(Guid caseTaskId);
        Task<Guid> CreateCaseTaskAsync(global::Lordadex.Data.Entities.CaseTask entity);
        Task<bool> UpdateCaseTaskAsync(global::Lordadex.Data.Entities.CaseTask edited);
        Task<bool> DeleteCaseTaskAsync(Guid caseTaskId);
        Task<global::Lordadex.Data.Entities.CaseTask?> GetCaseTaskByIdAsync(Guid id, CancellationToken ct = default);
        /// <summary>
        /// A call that passes only the entity binds to the Guid-returning overload, because C#
        /// prefers the candidate that needs no default argument filled in. Pass a token to reach
        /// this one; the update and delete pairs resolve the same way.
        /// </summary>
        Task CreateCaseTaskAsync(global::Lordadex.Data.Entities.CaseTask item, CancellationToken ct = default);
        Task UpdateCaseTaskAsync(global::Lordadex.Data.Entities.CaseTask item, CancellationToken ct = default);
        Task DeleteCaseTaskAsync(Guid id, CancellationToken ct = default);
        Task<CaseTaskListItem[]> GetCaseTaskListAsync(CancellationToken ct = default);

    }
}
