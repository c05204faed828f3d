/*
 * Reads and writes notes attached to a company, contact or activity through a link row that holds
 * the note id and one target column. Each method opens its own database context from the factory
 * and disposes it before returning, so nothing is shared between calls. Listing filters the links
 * on the target's column and projects the linked notes into rows.
 */
using Lordadex.Data;
using Lordadex.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lordadex.Domain.Notes
{
    public sealed class NoteService : BaseService, INoteService
    {
        public NoteService(Lordadex.Data.ILordadexDbFactory dbFactory) : base(dbFactory)
        {
        }

        public async Task<IReadOnlyList<EntityNoteRow>> GetForTargetAsync(
            NoteTargetType targetType,
            Guid targetId,
            CancellationToken ct = default)
        {
            await using var db = DbFactory.Create();

            // Newest edits come first; for notes updated at the same moment, the later-created one
            // comes first.
            return await BuildTargetLinksQuery(db, targetType, targetId)
                .AsNoTracking()
                .Include(x => x.Note)
                .OrderByDescending(x => x.Note.UpdatedAtUtc)
                .ThenByDescending(x => x.Note.CreatedAtUtc)
                .Select(x => new EntityNoteRow
                {
                    Id = x.Note.Id,
                    Title = x.Note.Title,
                    Content = x.Note.Content,
                    IsPrivate = x.Note.IsPrivate,
                    CreatedAtUtc = x.Note.CreatedAtUtc,
                    UpdatedAtUtc = x.Note.UpdatedAtUtc
                })
                .ToListAsync(ct);
        }

        public async Task<Note?> GetByIdAsync(Guid noteId, CancellationToken ct = default)
        {
            await using var db = DbFactory.Create();
            return await db.Notes.FirstOrDefaultAsync(x => x.Id == noteId, ct);
        }

        public async Task AddForTargetAsync(
            Note note,
            NoteTargetType targetType,
            Guid targetId,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(note);

            await using var db = DbFactory.Create();
            
            // The note is added before note.Id is read below, so any key value set on Add is the
            // one the link receives.
            db.Notes.Add(note);

            db.NoteLinks.Add(CreateNoteLink(note.Id, targetType, targetId, note.CreatedAtUtc));

            // The note and its link are saved in one call, so EF Core writes both or neither.
            await db.SaveChangesAsync(ct);
        }

        public async Task UpdateAsync(Note note, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(note);

            await using var db = DbFactory.Create();

            var existing = await db.Notes.FirstOrDefaultAsync(x => x.Id == note.Id, ct);
            // An unknown id is ignored rather than reported.
            if (existing is null)
                return;

            // Only these fields are copied from the caller's note; CreatedAtUtc and the note's
            // links are left as stored.
            existing.Title = note.Title;
            existing.Content = note.Content;
            existing.IsPrivate = note.IsPrivate;
            // The edit time comes from the server clock, not from the caller's note.
            existing.UpdatedAtUtc = DateTime.UtcNow;

            await db.SaveChangesAsync(ct);
        }

        public async Task DeleteAsync(Guid noteId, CancellationToken ct = default)
        {
            await using var db = DbFactory.Create();

            var existing = await db.Notes.FirstOrDefaultAsync(x => x.Id == noteId, ct);
            // Deleting a missing note does nothing.
            if (existing is null)
                return;

            db.Notes.Remove(existing);
            await db.SaveChangesAsync(ct);
        }

        private static IQueryable<NoteLink> BuildTargetLinksQuery(
            LordadexContext db,
            NoteTargetType targetType,
            Guid targetId)
        {
            // Each target type maps to one foreign-key column on the link; an enum value outside
            // the three cases throws before any query runs.
            return targetType switch
            {
                NoteTargetType.Company => db.NoteLinks.Where(x => x.CompanyId == targetId),
                NoteTargetType.Contact => db.NoteLinks.Where(x => x.ContactId == targetId),
                NoteTargetType.Activity => db.NoteLinks.Where(x => x.ActivityId == targetId),
                _ => throw new ArgumentOutOfRangeException(nameof(targetType), targetType, null)
            };
        }

        private static NoteLink CreateNoteLink(
            Guid noteId,
            NoteTargetType targetType,
            Guid targetId,
            DateTime createdAtUtc)
        {
            // The link takes the note's creation time, so the two timestamps match.
            var link = new NoteLink
            {
                Id = Guid.NewGuid(),
                NoteId = noteId,
                CreatedAtUtc = createdAtUtc
            };

            // Exactly one target column is set; the other two keep their default values.
            switch (targetType)
            {
                case NoteTargetType.Company:
                    link.CompanyId = targetId;
                    break;

                case NoteTargetType.Contact:
                    link.ContactId = targetId;
                    break;

                case NoteTargetType.Activity:
                    link.ActivityId = targetId;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(targetType), targetType, null);
            }

            return link;
        }
    }
}
