
/*
 * Template and letter-generation contract: templates are imported from a path, inspected for
 * fields by path or id, checked and deleted by id, and filled with draft text and field mappings.
 */
namespace Lordadex.Domain.Application;

public interface IApplicationLetterDocumentService
{
    ManagedApplicationLetterTemplate ImportTemplate(string sourcePath);

    IReadOnlyList<ApplicationLetterTemplateField> InspectTemplate(string templatePath);

    IReadOnlyList<ApplicationLetterTemplateField> InspectTemplate(Guid templateId);

    bool TemplateExists(Guid templateId);

    void DeleteTemplate(Guid templateId);

    Task<ApplicationLetterDocumentResult> GenerateAsync(
        Guid applicationId,
        Guid templateId,
        string draftText,
        IReadOnlyDictionary<string, string> fieldMappings,
        CancellationToken ct = default);
}
