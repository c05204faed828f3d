/*
 * Declares job posting storage: a list, nullable lookup by id, add, update and delete, plus an
 * import path that stores a posting with optional snapshot text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lordadex.Data.Entities;

namespace Lordadex.Domain.Jobposting
{
    public interface IJobPostingService
    {
        Task<IReadOnlyList<global::Lordadex.Data.Entities.JobPosting>> GetAllAsync(CancellationToken ct = default);
        Task<global::Lordadex.Data.Entities.JobPosting?> GetByIdAsync(Guid id, CancellationToken ct = default);

        Task AddAsync(global::Lordadex.Data.Entities.JobPosting entity, CancellationToken ct = default);

        /// <summary>
        /// snapshotText is nullable, so an imported posting can be stored with or without snapshot
        /// text.
        /// </summary>
        Task AddImportedAsync(
     global::Lordadex.Data.Entities.JobPosting entity,
     string? snapshotText,
     CancellationToken ct = default);
        Task UpdateAsync(global::Lordadex.Data.Entities.JobPosting entity, CancellationToken ct = default);
        Task DeleteAsync(Guid id, CancellationToken ct = default);
    }

}
