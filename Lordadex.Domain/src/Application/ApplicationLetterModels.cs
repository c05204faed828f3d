namespace Lordadex.Domain.Application;

/// <summary>
/// A letter template stored under the id issued on import, with the imported file's name and the
/// SHA-256 of its content.
/// </summary>
public sealed record ManagedApplicationLetterTemplate(Guid Id, string FileName, string Sha256);

/// <summary>
/// A content control of a template: its tag and the name Word shows for it.
/// </summary>
public sealed record ApplicationLetterTemplateField(string Tag, string DisplayName);

/// <summary>
/// The outcome of generating a letter: the stored document, or the reason it failed.
/// ReusedExisting marks a letter identical to one already stored.
/// </summary>
public sealed record ApplicationLetterDocumentResult(
    bool Success,
    Guid? DocumentId,
    string? DisplayName,
    bool ReusedExisting = false,
    string? ErrorMessage = null);
