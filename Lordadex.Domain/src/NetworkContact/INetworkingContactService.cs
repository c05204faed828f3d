/*
 * Manages networking contacts and their meetings as two related sets. Contacts have add, list,
 * lookup, update and delete. Meetings have add, lookup, update and delete by meeting id, a list by
 * contact id, and an overview of held meetings. Single lookups return a nullable result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using global::Lordadex.Data.Entities;

namespace Lordadex.Domain.NetworkContact
{
    public interface INetworkingContactService
    {
        Task AddAsync(global::Lordadex.Data.Entities.NetworkingContact entity, CancellationToken ct = default);
        Task AddMeetingAsync(NetworkingMeeting entity, CancellationToken ct = default);
        Task DeleteAsync(System.Guid id, CancellationToken ct = default);
        Task DeleteMeetingAsync(System.Guid meetingId, CancellationToken ct = default);

        Task<IReadOnlyList<global::Lordadex.Data.Entities.NetworkingContact>> GetAllAsync(CancellationToken ct = default);

        /// <summary>
        /// Alla möten med status Held.
        /// </summary>
        Task<IReadOnlyList<NetworkingMeetingOverview>> GetHeldMeetingsOverviewAsync(CancellationToken ct = default);
        Task<global::Lordadex.Data.Entities.NetworkingContact?> GetByIdAsync(System.Guid id, CancellationToken ct = default);
        Task<NetworkingMeeting?> GetMeetingByIdAsync(System.Guid meetingId, CancellationToken ct = default);
        /// <summary>
        /// contactId is the owning contact's id, not a meeting id.
        /// </summary>
        Task<IReadOnlyList<NetworkingMeeting>> GetMeetingsAsync(System.Guid contactId, CancellationToken ct = default);
        Task UpdateAsync(global::Lordadex.Data.Entities.NetworkingContact entity, CancellationToken ct = default);
        Task UpdateMeetingAsync(NetworkingMeeting entity, CancellationToken ct = default);
    }
}
