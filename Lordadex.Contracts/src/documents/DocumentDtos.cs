/*
 * Immutable records for stored documents, either as plain list entries or as links from an
 * application that carry a role.
 */
using Lordadex.Data.Entities;

namespace Lordadex.Contracts.documents;

public sealed record DocumentListItemDto(
    Guid Id,
    string DisplayName,
    string DocType,
    string OriginalFileName,
    string StorageRelPath,
    DateTime UpdatedAtUtc);

public sealed record LinkedDocumentDto(
    Guid LinkId,
    Guid DocumentId,
    string Name,
    string Type,
    ApplicationDocumentRole Role,
    DateTime AddedAtUtc);
