/*
 * Stores letter templates by id: import from a file path, load bytes, check existence, delete.
 */
using System.Text.Json;

namespace Lordadex.Domain.Application;

public interface IApplicationLetterTemplateStore
{
    ManagedApplicationLetterTemplate Import(string sourcePath);

    byte[] Load(Guid templateId);

    bool Exists(Guid templateId);

    void Delete(Guid templateId);
}
