namespace Lordadex.Domain.Document;

/// <summary>
/// The outcome of an import: a new document, or the existing one that holds the same content.
/// </summary>
public sealed record ImportDocumentResult(
    bool Imported,
    bool Duplicate,
    Guid? ExistingDocumentId,
    string? ExistingStorageRelPath,
    string? ExistingDisplayName = null);

/// <summary>
/// Thrown when a document cannot be deleted because applications still link to it.
/// </summary>
public sealed class DocumentInUseException(string message, Exception innerException) : Exception(message, innerException);
