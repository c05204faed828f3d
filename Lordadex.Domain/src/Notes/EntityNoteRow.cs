/*
 * A read-only row describing one note, as built by the note listing query.
 */
namespace Lordadex.Domain.Notes
{
    public sealed class EntityNoteRow
    {
        public Guid Id { get; init; }
        public string Title { get; init; }
        public string Content { get; init; } = string.Empty;
        public bool IsPrivate { get; init; }
        public DateTime CreatedAtUtc { get; init; }
        public DateTime UpdatedAtUtc { get; init; }
    }
}
