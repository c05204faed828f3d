/*
 * Stores imported Word .dotx templates as encrypted files, each named by a new GUID under one
 * storage root. Import checks the source file, encrypts its bytes with Windows DPAPI for the
 * current user, and returns the id, the original file name and a hash of the unencrypted bytes.
 * Load, Exists and Delete find the same file by passing that id to ResolvePath. Only the same
 * Windows user account on Windows can decrypt these files.
 */
using System.Security.Cryptography;
using Lordadex.SharedResources;

namespace Lordadex.Domain.Application;

public sealed class ApplicationLetterTemplateStore : IApplicationLetterTemplateStore
{
    private const string EncryptedExtension = ".dotx.kenc";
    private readonly string _storageRoot;

    public ApplicationLetterTemplateStore()
        : this(null) { }

    /// <summary>
    /// A null, empty or whitespace root uses the per-user default folder. Any other root is made
    /// absolute here, so stored paths stay the same even if the current directory changes later.
    /// </summary>
    internal ApplicationLetterTemplateStore(string? storageRoot) =>
        _storageRoot = string.IsNullOrWhiteSpace(storageRoot)
            ? BuildDefaultStorageRoot()
            : Path.GetFullPath(storageRoot);

    public ManagedApplicationLetterTemplate Import(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException(
                T("ApplicationLetterDocumentTemplateMissing", "The selected Word template does not exist."),
                sourcePath);

        var fullSource = Path.GetFullPath(sourcePath.Trim());
        // The check ignores case, so "Letter.DOTX" is accepted.
        if (!string.Equals(Path.GetExtension(fullSource), ".dotx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                T("ApplicationLetterDocumentTemplateExtension", "The application template must be a .dotx file."));

        var content = File.ReadAllBytes(fullSource);
        var templateId = Guid.NewGuid();
        var path = ResolvePath(templateId);
        // The bytes go to a uniquely named temporary file and are then moved. If the write fails,
        // no partial .kenc file is left under the real name.
        var temporaryPath = path + $".{Guid.NewGuid():N}.tmp";
        Directory.CreateDirectory(_storageRoot);

        try
        {
            var encrypted = Protect(content);
            File.WriteAllBytes(temporaryPath, encrypted);
            // With overwrite set to false, the move throws instead of replacing an existing file.
            File.Move(temporaryPath, path, overwrite: false);

            return new ManagedApplicationLetterTemplate(
                templateId,
                Path.GetFileName(fullSource),
                Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant());
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only cleans up after a
            // failed write or move.
            TryDelete(temporaryPath);
        }
    }

    public byte[] Load(Guid templateId)
    {
        if (templateId == Guid.Empty)
            throw new InvalidDataException(
                T("ApplicationLetterManagedTemplateInvalid", "The managed application template is invalid."));

        var path = ResolvePath(templateId);
        if (!File.Exists(path))
            throw new FileNotFoundException(
                T("ApplicationLetterManagedTemplateMissing", "The managed application template could not be found."),
                path);

        return Unprotect(File.ReadAllBytes(path));
    }

    public bool Exists(Guid templateId) =>
        templateId != Guid.Empty && File.Exists(ResolvePath(templateId));

    public void Delete(Guid templateId)
    {
        // An empty id or a missing file is ignored without an error.
        if (templateId == Guid.Empty) return;
        TryDelete(ResolvePath(templateId));
    }

    internal string ResolvePath(Guid templateId) =>
        Path.Combine(_storageRoot, $"{templateId:N}{EncryptedExtension}");

    private static string BuildDefaultStorageRoot() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Resource1.Companyname,
            Resource1.Appname,
            "templates",
            "application-letter");

    private static byte[] Protect(byte[] content)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Template encryption is only supported on Windows.");
        }

        return ProtectedData.Protect(content, null, DataProtectionScope.CurrentUser);
    }

    private static byte[] Unprotect(byte[] content)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Template encryption is only supported on Windows.");
        }

        return ProtectedData.Unprotect(content, null, DataProtectionScope.CurrentUser);
    }

    private static void TryDelete(string path)
    {
        // Any error during deletion is swallowed, so cleanup never replaces the caller's result or
        // exception.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static string T(string key, string fallback) => ResourceText.L(key, fallback);
}
