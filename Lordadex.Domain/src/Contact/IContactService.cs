/*
 * Declares contact access: grid rows, nullable lookup by id, company options for the contact
 * dialog, and cancellable add, update and delete.
 */
using Lordadex.Data.Entities;
using DomainCompanyLookup = global::Lordadex.Domain.Company.CompanyLookup;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Domain.Contact
{
    public interface IContactService
    {
        Task<IReadOnlyList<ContactRow>> GetRowsAsync(CancellationToken ct = default);
        Task<global::Lordadex.Data.Entities.Contact?> GetByIdAsync(System.Guid id, CancellationToken ct = default);

        // Dropdown för bolagsval i Contact-dialogen
        Task<IReadOnlyList<DomainCompanyLookup>> GetCompanyOptionsAsync(CancellationToken ct = default);

        Task AddAsync(global::Lordadex.Data.Entities.Contact entity, CancellationToken ct = default);
        Task UpdateAsync(global::Lordadex.Data.Entities.Contact entity, CancellationToken ct = default);
        Task DeleteAsync(System.Guid id, CancellationToken ct = default);
    }
}
