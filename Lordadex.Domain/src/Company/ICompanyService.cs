/*
 * Declares company access: the full list, nullable lookup by id, a lookup projection, and add,
 * update and delete, all cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Domain.Company
{
    public interface ICompanyService
    {
        Task<IReadOnlyList<global::Lordadex.Data.Entities.Company>> GetAllAsync(CancellationToken ct = default);
        Task<global::Lordadex.Data.Entities.Company?> GetByIdAsync(System.Guid id, CancellationToken ct = default);

        /// <summary>
        /// Returns CompanyLookup items, not full entities. The contact and CRM activity services
        /// alias this same type for their company options.
        /// </summary>
        Task<IReadOnlyList<CompanyLookup>> GetLookupAsync(CancellationToken ct = default);

        Task AddAsync(global::Lordadex.Data.Entities.Company entity, CancellationToken ct = default);
        Task UpdateAsync(global::Lordadex.Data.Entities.Company entity, CancellationToken ct = default);
        Task DeleteAsync(System.Guid id, CancellationToken ct = default);
    }
}
