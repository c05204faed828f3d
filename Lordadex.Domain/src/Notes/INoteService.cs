/*
 * Attaches notes to a company, contact or activity, chosen by a NoteTargetType plus a target id,
 * and reads, updates or deletes notes by note id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lordadex.Data.Entities;

namespace Lordadex.Domain.Notes
{
    /// <summary>
    /// Values start at 1, so 0 names no target kind.
    /// </summary>
    public enum NoteTargetType
    {
        Company = 1,
        Contact = 2,
        Activity = 3
    }

    public interface INoteService
    {
        Task<IReadOnlyList<EntityNoteRow>> GetForTargetAsync(NoteTargetType targetType, Guid targetId, CancellationToken ct = default);
        Task<global::Lordadex.Data.Entities.Note?> GetByIdAsync(Guid noteId, CancellationToken ct = default);

        /// <summary>
        /// The target kind and id are passed beside the note, so one method serves all three kinds.
        /// </summary>
        Task AddForTargetAsync(global::Lordadex.Data.Entities.Note note, NoteTargetType targetType, Guid targetId, CancellationToken ct = default);
        Task UpdateAsync(global::Lordadex.Data.Entities.Note note, CancellationToken ct = default);
        Task DeleteAsync(Guid noteId, CancellationToken ct = default);
    }
}
