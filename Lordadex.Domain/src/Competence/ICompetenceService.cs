/*
 * Declares competence storage: a row list, nullable lookup by id, create, and bool-returning
 * update and delete, with no cancellation tokens.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lordadex.Data.Entities;

namespace Lordadex.Domain.Competence
{
    public interface ICompetenceService
    {
        Task<List<CompetenceRow>> ListRowsAsync();
        Task<CompetenceItem?> GetAsync(Guid id);
        Task CreateAsync(CompetenceItem item);
        Task<bool> UpdateAsync(CompetenceItem item);
        Task<bool> DeleteAsync(Guid id);
    }
}
