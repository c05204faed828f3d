/*
 * Declares CRM activity access: rows, nullable lookup by id, company and contact options, and
 * cancellable add, update and delete.
 */
using Lordadex.Data.Entities;
using DomainCompanyLookup = global::Lordadex.Domain.Company.CompanyLookup;
using ContactOption = global::Lordadex.Domain.Contact.ContactOption;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Domain.CrmActivity
{
    public interface ICrmActivityService
    {
        Task<IReadOnlyList<CrmActivityRow>> GetRowsAsync(CancellationToken ct = default);
        Task<global::Lordadex.Data.Entities.CrmActivity?> GetByIdAsync(Guid id, CancellationToken ct = default);

        // Dropdown/StringList-stöd (enkla)
        Task<IReadOnlyList<DomainCompanyLookup>> GetCompanyOptionsAsync(CancellationToken ct = default);
        /// <summary>
        /// companyId is optional and nullable, so the same call can be made with or without a
        /// company.
        /// </summary>
        Task<IReadOnlyList<ContactOption>> GetContactOptionsAsync(Guid? companyId = null, CancellationToken ct = default);

        Task AddAsync(global::Lordadex.Data.Entities.CrmActivity entity, CancellationToken ct = default);
        Task UpdateAsync(global::Lordadex.Data.Entities.CrmActivity entity, CancellationToken ct = default);
        Task DeleteAsync(Guid id, CancellationToken ct = default);
    }
}
