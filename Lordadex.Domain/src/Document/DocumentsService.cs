/*
 * Stores, encrypts and serves the program's documents. An import is hashed with SHA-256 to catch
 * duplicates, checked against license limits, and encrypted with Windows DPAPI for the current
 * user into a folder scoped to the current database. It is then recorded as a Document row that
 * holds the path relative to that folder. Lookups try the scoped root (the legacy root plus
 * "db/{scope}") first and then the legacy root, so files written before scoping still resolve.
 * Nearly every public operation first calls EnsureEncryptedStorage, which copies encrypted legacy
 * files into the scoped root and encrypts plain files still listed in the database, until one run
 * succeeds. PrepareDocumentForOpen validates a stored path and decrypts the file to a temporary
 * copy for reading.
 */
using Lordadex.Contracts.documents;
using Lordadex.Data;
using Lordadex.Data.Entities;
using Lordadex.Domain.Integrations;
using Lordadex.Domain.Licensing;
using Lordadex.Logging;
using Lordadex.Shared;
using Lordadex.SharedResources;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Domain.Document
{
    using Document = Lordadex.Data.Entities.Document;

    /// <summary>
    /// Each instance holds its own migration state and its own storage roots, which are fixed in
    /// the constructor, so an instance keeps using the folder of the database it was built for.
    /// </summary>
    public class DocumentsService : BaseService, IDocumentsService
    {
        /// <summary>
        /// Static, so one logger is shared by every instance.
        /// </summary>
        private static readonly ILogger Logger = AppLogger.CreateLogger<DocumentsService>();
        /// <summary>
        /// Marks a file as DPAPI-encrypted. IsEncryptedRelPath, the two migration queries and
        /// GetTempPathForOpen all test for it. If it changed, existing encrypted rows would no
        /// longer match and the migration would encrypt them again under the new suffix.
        /// </summary>
        private const string EncryptedExtension = ".kenc";
        /// <summary>
        /// BuildExternalUploadStatusKey and TryParseDocumentIdFromExternalUploadStatusKey both
        /// build keys from this prefix, so the two must stay in step.
        /// </summary>
        private const string ExternalUploadStatusPrefix = "upload:";
        /// <summary>
        /// Read and written only through Interlocked in EnsureEncryptedStorage, where its values
        /// are described.
        /// </summary>
        private int _migrationState;
        private readonly DocumentsOptions _options;
        private readonly ILicenseLimitService _licenseLimitService;
        /// <summary>
        /// Shared by every database: LocalApplicationData, then the company, app and docs folder
        /// names from resources.
        /// </summary>
        private readonly string _legacyStorageRoot;
        /// <summary>
        /// New imports and migrated files are written only here. The legacy root is read as a
        /// fallback and cleaned on delete.
        /// </summary>
        private readonly string _scopedStorageRoot;

        public DocumentsService(
            ILordadexDbFactory dbFactory,
            DocumentsOptions? options = null,
            ILicenseLimitService? licenseLimitService = null)
            : base(dbFactory)
        {
            _options = options ?? DocumentsOptions.Current;
            _licenseLimitService = licenseLimitService ?? new LicenseLimitService();
            // Both roots are computed once here. The scoped one needs a database context, which
            // BuildDatabaseScopeFolder creates and disposes.
            _legacyStorageRoot = BuildLegacyStorageRoot();
            _scopedStorageRoot = BuildScopedStorageRoot(dbFactory);
        }

        /// <summary>
        /// Returns false when the application or the document does not exist. Returns true when the
        /// link is created or already exists; an existing link keeps its own role, and the role
        /// argument is then ignored. No cancellation token is taken, so all queries run to
        /// completion.
        /// </summary>
        public async Task<bool> LinkDocumentAsync(Guid applicationId, Guid documentId, ApplicationDocumentRole role)
        {
            EnsureEncryptedStorage();
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Linking document {DocumentId} to application {ApplicationId} with role {Role}.", documentId, applicationId, role);
            }
            await using var db = DbFactory.Create();
            // Both existence checks run without tracking, so the only tracked entity at
            // SaveChangesAsync is the new link.
            if (!await db.Set<Lordadex.Data.Entities.Application>().AsNoTracking().AnyAsync(x => x.Id == applicationId))
            {
                if (Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.LogDebug("Application {ApplicationId} not found for document link.", applicationId);
                }
                return false;
            }

            if (!await db.Set<Document>().AsNoTracking().AnyAsync(x => x.Id == documentId))
            {
                if (Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.LogDebug("Document {DocumentId} not found for document link.", documentId);
                }
                return false;
            }

            // The link Id is a fresh Guid, so this pair check is what stops a second row for the
            // same application and document from being submitted.
            var exists = await db.Set<ApplicationDocument>().AnyAsync(x => x.ApplicationId == applicationId && x.DocumentId == documentId);
            if (exists)
            {
                if (Logger.IsEnabled(LogLevel.Trace))
                {
                    Logger.LogTrace("Document link already exists for application {ApplicationId} and document {DocumentId}.", applicationId, documentId);
                }
                return true;
            }

            db.Set<ApplicationDocument>().Add(new ApplicationDocument
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,
                DocumentId = documentId,
                Role = role,
                AddedAtUtc = DateTime.UtcNow
            });

            await db.SaveChangesAsync();
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Linked document {DocumentId} to application {ApplicationId}.", documentId, applicationId);
            }
            return true;
        }

        /// <summary>
        /// Lists documents newest-updated first, so a metadata edit or migration moves a document
        /// to the top. A null DisplayName becomes an empty string, and DocType is given as its enum
        /// name.
        /// </summary>
        public async Task<IReadOnlyList<DocumentListItemDto>> GetListAsync(CancellationToken ct = default)
        {
            EnsureEncryptedStorage();
            await using var db = DbFactory.Create();
            var q = db.Documents.AsNoTracking()
                .OrderByDescending(d => d.UpdatedAtUtc)
                .Select(d => new DocumentListItemDto(
                    d.Id,
                    d.DisplayName ?? "",
                    d.DocType.ToString(),
                    d.OriginalFileName,
                    d.StorageRelPath,
                    d.UpdatedAtUtc));
            var items = await q.ToListAsync(ct);
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Loaded {Count} documents for list view.", items.Count);
            }
            return items;
        }

        /// <summary>
        /// The context is disposed when this returns, so edits made to the returned entity are not
        /// saved by this call; use UpdateMetadataAsync for that.
        /// </summary>
        public async Task<Document?> GetByIdAsync(Guid id, CancellationToken ct = default)
        {
            EnsureEncryptedStorage();
            await using var db = DbFactory.Create();
            var doc = await db.Documents.FirstOrDefaultAsync(d => d.Id == id, ct);
            if (Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace("Fetched document {DocumentId}. Found: {Found}.", id, doc != null);
            }
            return doc;
        }

        /// <summary>
        /// Does nothing when the id is unknown. A null display name is stored as an empty string,
        /// and a blank MIME type as null through NormalizeMimeType.
        /// </summary>
        public async Task UpdateMetadataAsync(Guid id, string? displayName, DocumentType docType, string? mimeType, CancellationToken ct = default)
        {
            EnsureEncryptedStorage();
            await using var db = DbFactory.Create();
            var doc = await db.Documents.FirstOrDefaultAsync(d => d.Id == id, ct);
            if (doc is null)
            {
                if (Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.LogDebug("Document {DocumentId} not found for metadata update.", id);
                }
                return;
            }

            doc.DisplayName = (displayName ?? string.Empty).Trim();
            doc.DocType = docType;
            doc.MimeType = NormalizeMimeType(mimeType);
            // Bumping UpdatedAtUtc changes the order GetListAsync returns.
            doc.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Updated metadata for document {DocumentId} ({DocType}, {MimeType}).", id, docType, doc.MimeType);
            }
        }

        /// <summary>
        /// Not async, so the argument checks throw directly at the call instead of being stored in
        /// the returned task. The name is trimmed and cut to its file-name part, so " C:\in\cv.pdf
        /// " becomes "cv.pdf" before it reaches ImportCoreAsync.
        /// </summary>
        public Task<ImportDocumentResult> ImportAsync(
            byte[] sourceContent,
            string originalFileName,
            DocumentType docType,
            string displayName,
            SnapshotType? snapshotType = null,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(sourceContent);
            if (string.IsNullOrWhiteSpace(originalFileName))
            {
                throw new ArgumentException("Original file name is required.", nameof(originalFileName));
            }

            return ImportCoreAsync(
                sourceContent,
                Path.GetFileName(originalFileName.Trim()),
                docType,
                displayName,
                snapshotType,
                sourcePathForLogging: null,
                ct);
        }

        /// <summary>
        /// Reads the whole file into memory, then shares ImportCoreAsync with the byte overload.
        /// The source path is passed on for logging only.
        /// </summary>
        public async Task<ImportDocumentResult> ImportAsync(
            string sourceFilePath,
            DocumentType docType,
            string displayName,
            SnapshotType? snapshotType = null,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(sourceFilePath))
            {
                throw new ArgumentException("Source path is required.", nameof(sourceFilePath));
            }

            // File.Exists also returns false when the caller cannot read the path, so that case is
            // reported as not found as well.
            if (!File.Exists(sourceFilePath))
            {
                throw new FileNotFoundException("Source file not found.", sourceFilePath);
            }

            var sourceContent = await File.ReadAllBytesAsync(sourceFilePath, ct).ConfigureAwait(false);
            return await ImportCoreAsync(
                    sourceContent,
                    Path.GetFileName(sourceFilePath),
                    docType,
                    displayName,
                    snapshotType,
                    sourcePathForLogging: sourceFilePath,
                    ct)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The order of steps matters. Hashing and the duplicate check come first, so a duplicate
        /// returns before the license check and no file is written for it. The license check runs
        /// before any file is written. The encrypted file is complete on disk before the row is
        /// saved, and it is removed again if the save fails.
        /// </summary>
        private async Task<ImportDocumentResult> ImportCoreAsync(
            byte[] sourceContent,
            string originalFileName,
            DocumentType docType,
            string displayName,
            SnapshotType? snapshotType,
            string? sourcePathForLogging,
            CancellationToken ct)
        {
            EnsureEncryptedStorage();
            // Lowercase hex of the plain content, 64 characters. It is compared with the Sha256
            // column of existing rows, so identical bytes match whatever the file name.
            var sha256 = ComputeSha256Hex(sourceContent);

            await using var db = DbFactory.Create();
            // If several rows share the hash, the most recently created one is reported.
            var existing = await db.Documents
                .AsNoTracking()
                .Where(d => d.Sha256 == sha256)
                .OrderByDescending(d => d.CreatedAtUtc)
                .Select(d => new
                {
                    d.Id,
                    d.DisplayName,
                    d.OriginalFileName,
                    d.StorageRelPath
                })
                .FirstOrDefaultAsync(ct);

            if (existing is not null)
            {
                if (Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.LogDebug("Duplicate document detected for hash {Sha256}.", sha256);
                }
                // Falls back to the original file name when the existing row has a blank display
                // name.
                var existingName = string.IsNullOrWhiteSpace(existing.DisplayName)
                    ? existing.OriginalFileName
                    : existing.DisplayName;

                return new ImportDocumentResult(
                    Imported: false,
                    Duplicate: true,
                    ExistingDocumentId: existing.Id,
                    ExistingStorageRelPath: existing.StorageRelPath,
                    ExistingDisplayName: existingName);
            }

            // The size in bytes of this import is passed with the two limit messages, so the guard
            // can check both the document count and total storage.
            try
            {
                await LicenseLimitGuard
                    .EnsureDocumentImportWithinLimitAsync(
                        DbFactory,
                        _licenseLimitService,
                        sourceContent.Length,
                        Resource1.MsgTrialLimitReachedDocuments,
                        Resource1.MsgTrialStorageExceeded,
                        ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException)
            {
                // InvalidOperationException carries the limit-reached message and, like a
                // cancellation, passes through unchanged. Every other failure is wrapped with the
                // "check failed" message.
                throw;
            }
            catch (Exception ex)
            {
                if (Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError(ex, "Trial limit check failed.");
                }
                throw new InvalidOperationException(Resource1.MsgTrialLimitCheckFailed, ex);
            }

            // One timestamp is used for both CreatedAtUtc and UpdatedAtUtc, so a new document
            // starts with them equal.
            var createdAt = DateTime.UtcNow;
            var id = Guid.NewGuid();
            // Includes the dot, or is empty when the name has none. A Cv import of "notes"
            // therefore gives "cv/{id}.kenc".
            var ext = Path.GetExtension(originalFileName);
            // Example: a Cv import of "cv.pdf" with a given id gives "cv/{id}.pdf.kenc". The fresh
            // Guid keeps it unique.
            var relPath = Path.Combine(docType.ToString().ToLowerInvariant(), $"{id}{ext}{EncryptedExtension}");
            var root = _scopedStorageRoot;
            Directory.CreateDirectory(root);
            var fullPath = Path.Combine(root, relPath);
            // The temp file sits in the same directory as its target, so the File.Move below is a
            // rename. The random suffix keeps concurrent writes apart.
            var tempPath = fullPath + $".{Guid.NewGuid():N}.tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation(
                    "Importing document {SourcePath} ({DocType}).",
                    sourcePathForLogging is null ? "<memory>" : sourcePathForLogging.RedactPath(),
                    docType);
            }
            if (Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace("Document import target resolved to {DestinationPath}.", fullPath.RedactPath());
            }

            // Writing to a temp name and then moving it means a half-written file never appears at
            // the final path. With overwrite: false, an existing file at the target makes the move
            // throw instead of being replaced.
            try
            {
                EncryptBytesToFile(sourceContent, tempPath);
                File.Move(tempPath, fullPath, overwrite: false);
            }
            catch (Exception ex)
            {
                // Both paths are cleaned, since the failure may have come before or after the
                // move. The error is rethrown as IOException with the full target path, and the
                // original is kept as the inner exception.
                TryDelete(tempPath);
                TryDelete(fullPath);
                if (Logger.IsEnabled(LogLevel.Error))
                {
                    var sourceForLog = sourcePathForLogging is null
                        ? "<memory>"
                        : sourcePathForLogging.RedactPath();
                    Logger.LogError(
                        ex,
                        "Failed to encrypt document from {SourcePath} to {DestinationPath}.",
                        sourceForLog,
                        fullPath.RedactPath());
                }
                throw new IOException($"Kunne ikke lagre dokumentet kryptert til lagringsområdet: {fullPath}", ex);
            }

            // MimeType is set only for job posting snapshots; ResolveMimeType returns null for
            // every other type.
            var doc = new Document
            {
                Id = id,
                DisplayName = (displayName ?? string.Empty).Trim(),
                DocType = docType,
                OriginalFileName = originalFileName,
                MimeType = ResolveMimeType(docType, originalFileName, snapshotType),
                SizeBytes = sourceContent.Length,
                Sha256 = sha256,
                StorageRelPath = relPath,
                CreatedAtUtc = createdAt,
                UpdatedAtUtc = createdAt
            };

            db.Documents.Add(doc);
            // If the row cannot be saved, the encrypted file just written is removed so no file is
            // left without a row. The original exception is then rethrown.
            try
            {
                await db.SaveChangesAsync(ct);
            }
            catch
            {
                TryDelete(fullPath);
                throw;
            }
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Imported document {DocumentId} stored at {StorageRelPath}.", doc.Id, doc.StorageRelPath.RedactPath());
            }
            // On success, ExistingDocumentId and ExistingStorageRelPath carry the new document's
            // id and path.
            return new ImportDocumentResult(
                Imported: true,
                Duplicate: false,
                ExistingDocumentId: doc.Id,
                ExistingStorageRelPath: doc.StorageRelPath);
        }

        /// <summary>
        /// Removes the row first and the files only after the save succeeds, so a failed save
        /// leaves the file in place. An unknown id returns without error.
        /// </summary>
        public async Task DeleteAsync(Guid id, CancellationToken ct = default)
        {
            EnsureEncryptedStorage();
            await using var db = DbFactory.Create();
            var doc = await db.Documents.FirstOrDefaultAsync(d => d.Id == id, ct);
            if (doc is null)
            {
                if (Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.LogDebug("Document {DocumentId} not found for delete.", id);
                }
                return;
            }

            var rel = doc.StorageRelPath;
            db.Documents.Remove(doc);
            try
            {
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException ex)
            {
                if (Logger.IsEnabled(LogLevel.Error))
                {
                    Logger.LogError(ex, "Failed to delete document {DocumentId} due to database update error.", id);
                }
                throw new DocumentInUseException(Resource1.MsgKanVareKnyttetTilSoknaderPrefix + ex.Message, ex);
            }

            // Both the scoped and the legacy copy are removed, because the migration copies legacy
            // files without deleting them. TryDelete never throws, so a locked file stays on disk
            // while the delete still counts as done.
            foreach (var candidatePath in GetStoragePathCandidates(rel))
            {
                TryDelete(candidatePath);
            }
            // The files are already gone, so this falls through to the scoped path, which is used
            // only in the log line.
            var full = ResolveFullPath(rel);
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Deleted document {DocumentId} and removed file {FilePath}.", id, full.RedactPath());
            }
        }

        /// <summary>
        /// Returns an empty string for a blank path. Otherwise it returns the scoped path if that
        /// file exists, then the legacy path if that one exists, and else the scoped path even
        /// though no file is there. It does not run EnsureEncryptedStorage and does not check that
        /// the path stays under a root; PrepareDocumentForOpen does that.
        /// </summary>
        public string ResolveFullPath(string storageRelPath)
        {
            if (string.IsNullOrWhiteSpace(storageRelPath))
            {
                return string.Empty;
            }

            return ResolveExistingFullPath(storageRelPath) ?? ResolveScopedFullPath(storageRelPath);
        }

        public bool FileExists(string storageRelPath)
        {
            EnsureEncryptedStorage();
            // Null means the file is in neither root, and the second File.Exists covers a file
            // removed after that lookup.
            var full = ResolveExistingFullPath(storageRelPath);
            return !string.IsNullOrWhiteSpace(full) && File.Exists(full);
        }

        private static string BuildLegacyStorageRoot()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Resource1.Companyname,
                Resource1.Appname,
                Resource1.DocsFolder);
        }

        /// <summary>
        /// For example, with a scope folder of "app-0123456789abcdef" this gives {legacy
        /// root}/db/app-0123456789abcdef.
        /// </summary>
        private static string BuildScopedStorageRoot(ILordadexDbFactory dbFactory)
        {
            var legacyRoot = BuildLegacyStorageRoot();
            var dbScope = BuildDatabaseScopeFolder(dbFactory);
            return Path.Combine(legacyRoot, "db", dbScope);
        }

        /// <summary>
        /// Names the folder after the database file plus a hash of its full path. For example, the
        /// data source "C:\data\app.db" gives the prefix "app" plus the first 16 hex characters of
        /// SHA-256 over "C:\DATA\APP.DB". Two databases that share a file name therefore still get
        /// different folders.
        /// </summary>
        private static string BuildDatabaseScopeFolder(ILordadexDbFactory dbFactory)
        {
            try
            {
                using var db = dbFactory.Create();
                using var connection = db.Database.GetDbConnection();
                var dataSource = connection.DataSource;
                // DataSource is preferred; the whole connection string is hashed only when the
                // provider reports no data source.
                var source = string.IsNullOrWhiteSpace(dataSource) ? connection.ConnectionString : dataSource;
                if (string.IsNullOrWhiteSpace(source))
                {
                    return "default";
                }

                var normalizedSource = source;
                // An in-memory database has no file path, so ":memory:" is hashed as it stands.
                if (!string.Equals(source, ":memory:", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // GetFullPath throws for strings that are not usable paths, such as a full
                        // connection string. Those are then hashed unchanged.
                        normalizedSource = Path.GetFullPath(source);
                    }
                    catch
                    {
                    }
                }

                var prefix = SanitizeFilePart(Path.GetFileNameWithoutExtension(normalizedSource));
                if (string.IsNullOrWhiteSpace(prefix))
                {
                    prefix = "db";
                }

                // Upper-casing first makes paths that differ only in letter case map to the same
                // folder. The slice keeps 16 hex characters, which are 8 bytes of the hash.
                var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalizedSource.ToUpperInvariant()));
                var hash = Convert.ToHexString(hashBytes).ToLowerInvariant()[..16];
                return $"{prefix}-{hash}";
            }
            catch
            {
                return "default";
            }
        }

        /// <summary>
        /// Replaces each invalid file-name character with '-', trims '-', '_' and spaces from both
        /// ends, and keeps at most 40 characters. On Windows, "my:db" becomes "my-db". Blank input
        /// gives an empty string, and the caller then uses "db".
        /// </summary>
        private static string SanitizeFilePart(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return string.Empty;
            }

            var invalid = Path.GetInvalidFileNameChars();
            var chars = input.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray();
            var sanitized = new string(chars).Trim('-', '_', ' ');
            if (sanitized.Length > 40)
            {
                sanitized = sanitized[..40];
            }
            return sanitized;
        }

        /// <summary>
        /// Path.Combine returns a rooted second argument unchanged, so a rooted storageRelPath
        /// escapes the root here. IsSafeStorageRelPath rejects that case before a file is opened.
        /// </summary>
        private string ResolveScopedFullPath(string storageRelPath)
        {
            return Path.Combine(_scopedStorageRoot, storageRelPath);
        }

        private string ResolveLegacyFullPath(string storageRelPath)
        {
            return Path.Combine(_legacyStorageRoot, storageRelPath);
        }

        /// <summary>
        /// The scoped root wins when both roots hold the file. Null means neither root has it.
        /// </summary>
        private string? ResolveExistingFullPath(string storageRelPath)
        {
            var scopedPath = ResolveScopedFullPath(storageRelPath);
            if (File.Exists(scopedPath))
            {
                return scopedPath;
            }

            var legacyPath = ResolveLegacyFullPath(storageRelPath);
            return File.Exists(legacyPath) ? legacyPath : null;
        }

        /// <summary>
        /// A lazy iterator that yields the scoped path, then the legacy one. The two coincide only
        /// when storageRelPath is rooted, since Path.Combine then returns it unchanged for both
        /// roots.
        /// </summary>
        private IEnumerable<string> GetStoragePathCandidates(string storageRelPath)
        {
            var scopedPath = ResolveScopedFullPath(storageRelPath);
            yield return scopedPath;

            var legacyPath = ResolveLegacyFullPath(storageRelPath);
            if (!string.Equals(scopedPath, legacyPath, StringComparison.OrdinalIgnoreCase))
            {
                yield return legacyPath;
            }
        }

        private static string ComputeSha256Hex(byte[] content)
        {
            var hash = SHA256.HashData(content);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// The sourceFilePath parameter receives the original file name; only its extension is
        /// read.
        /// </summary>
        private static string? ResolveMimeType(
            DocumentType docType,
            string sourceFilePath,
            SnapshotType? snapshotType)
        {
            if (docType != DocumentType.JOB_POSTING_SNAPSHOT)
            {
                return null;
            }

            // An explicit snapshot type wins over the one inferred from the extension, so a ".txt"
            // file imported as HTML is stored as text/html.
            var resolvedSnapshotType = snapshotType ?? InferSnapshotType(sourceFilePath);
            return resolvedSnapshotType switch
            {
                SnapshotType.TEXT => "text/plain",
                SnapshotType.HTML => "text/html",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// The extension is compared case-insensitively. "page.HTM" gives HTML, "data.json" gives
        /// TEXT, and "scan.pdf" or a name with no extension gives FILE, which ResolveMimeType maps
        /// to application/octet-stream.
        /// </summary>
        private static SnapshotType InferSnapshotType(string sourceFilePath)
        {
            var extension = Path.GetExtension(sourceFilePath);
            if (string.IsNullOrWhiteSpace(extension))
            {
                return SnapshotType.FILE;
            }

            return extension.ToLowerInvariant() switch
            {
                ".html" or ".htm" => SnapshotType.HTML,
                ".json" or ".txt" or ".xml" or ".csv" or ".log" or ".md" => SnapshotType.TEXT,
                _ => SnapshotType.FILE
            };
        }

        private static string? NormalizeMimeType(string? mimeType)
        {
            var normalized = mimeType?.Trim();
            return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
        }

        /// <summary>
        /// Never throws. Failures are logged as warnings and otherwise swallowed, so callers can
        /// clean up without try blocks. With SecureDelete set, the file is overwritten before
        /// removal.
        /// </summary>
        private void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    if (_options.SecureDelete)
                    {
                        SecureDeleteFile(path);
                    }
                    else
                    {
                        File.Delete(path);
                        if (Logger.IsEnabled(LogLevel.Trace))
                        {
                            Logger.LogTrace("Deleted file {Path}.", path.RedactPath());
                        }
                    }
                }
                else if (Logger.IsEnabled(LogLevel.Trace))
                {
                    Logger.LogTrace("File {Path} did not exist for deletion.", path.RedactPath());
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsEnabled(LogLevel.Warning))
                {
                    Logger.LogWarning(ex, "Best effort delete failed for {Path}.", path.RedactPath());
                }
            }
        }

        /// <summary>
        /// Takes the id of the link row, not of the document. Removes only the link; the document
        /// and its file stay.
        /// </summary>
        public async Task<bool> UnlinkDocumentAsync(Guid applicationDocumentLinkId)
        {
            EnsureEncryptedStorage();
            await using var db = DbFactory.Create();
            var link = await db.Set<ApplicationDocument>()
                .FirstOrDefaultAsync(x => x.Id == applicationDocumentLinkId);
            if (link is null)
            {
                if (Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.LogDebug("Application document link {LinkId} not found for unlink.", applicationDocumentLinkId);
                }
                return false;
            }
            db.Set<ApplicationDocument>().Remove(link);
            await db.SaveChangesAsync();
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Unlinked document {DocumentId} from application {ApplicationId}.", link.DocumentId, link.ApplicationId);
            }
            return true;
        }

        /// <summary>
        /// The query returns null when no row matches, and that null is passed to GetString
        /// together with the candidate property names in the order given.
        /// </summary>
        public async Task<string> GetDocumentStorageRelPathAsync(Guid documentId)
        {
            EnsureEncryptedStorage();
            await using var db = DbFactory.Create();
            var document = await db.Set<Document>().AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == documentId); // returnerer null om finnes ikke

            var safePath = GetString(document, "StorageRelPath", "StoredPath", "Path", "LocalPath", "FullPath");
            if (Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace("Resolved storage path for document {DocumentId}: {StoragePath}.", documentId, safePath.RedactPath());
            }
            return safePath;
        }

        /// <summary>
        /// Distinct makes each application appear once even if several link rows connect it to the
        /// document.
        /// </summary>
        public async Task<IReadOnlyList<Guid>> GetLinkedApplicationIdsAsync(Guid documentId, CancellationToken ct = default)
        {
            EnsureEncryptedStorage();
            await using var db = DbFactory.Create();
            return await db.Set<ApplicationDocument>()
                .AsNoTracking()
                .Where(x => x.DocumentId == documentId)
                .Select(x => x.ApplicationId)
                .Distinct()
                .ToListAsync(ct);
        }

        /// <summary>
        /// Returns only the documents that have a stored, parseable status. A null or empty id
        /// collection returns an empty map without opening a database.
        /// </summary>
        public async Task<IReadOnlyDictionary<Guid, ExternalDocumentUploadStatus>> GetExternalUploadStatusMapAsync(
            IReadOnlyCollection<Guid> documentIds,
            ExternalRecruitmentProvider provider,
            CancellationToken ct = default)
        {
            EnsureEncryptedStorage();
            if (documentIds is null || documentIds.Count == 0)
            {
                return new Dictionary<Guid, ExternalDocumentUploadStatus>();
            }

            await using var db = DbFactory.Create();
            // Duplicate ids are removed first, so each key is looked up once.
            var keys = documentIds
                .Distinct()
                .Select(id => BuildExternalUploadStatusKey(provider, id))
                .ToList();

            var rows = await db.AppMetadata
                .AsNoTracking()
                .Where(x => keys.Contains(x.Key))
                .ToListAsync(ct);

            var result = new Dictionary<Guid, ExternalDocumentUploadStatus>();
            foreach (var row in rows)
            {
                // The key is parsed back into a document id rather than matched against the input
                // list. A row that does not fit the key pattern for this provider is skipped.
                if (!TryParseDocumentIdFromExternalUploadStatusKey(row.Key, provider, out var documentId))
                {
                    continue;
                }

                // Blank or malformed JSON gives null, and that document is left out of the map.
                var parsed = DeserializeExternalStatus(row.Value);
                if (parsed is not null)
                {
                    result[documentId] = parsed;
                }
            }

            return result;
        }

        /// <summary>
        /// Inserts the metadata row for this provider and document, or replaces its value.
        /// Guid.Empty is ignored silently.
        /// </summary>
        public async Task SaveExternalUploadStatusAsync(
            Guid documentId,
            ExternalRecruitmentProvider provider,
            ExternalDocumentUploadStatus status,
            CancellationToken ct = default)
        {
            EnsureEncryptedStorage();
            if (documentId == Guid.Empty)
            {
                return;
            }

            var key = BuildExternalUploadStatusKey(provider, documentId);
            // The timestamp is normalized to UTC before serializing, so values read back by
            // GetExternalUploadStatusMapAsync all carry the UTC kind.
            var normalized = NormalizeExternalUploadStatus(status);
            var value = JsonSerializer.Serialize(normalized, JsonSerializerOptionHelper.Options);

            await using var db = DbFactory.Create();
            var metadata = await db.AppMetadata.FirstOrDefaultAsync(x => x.Key == key, ct);
            if (metadata is null)
            {
                db.AppMetadata.Add(new AppMetadata
                {
                    Key = key,
                    Value = value
                });
            }
            else
            {
                metadata.Value = value;
            }

            await db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Returns every document untracked and in no set order.
        /// </summary>
        public async Task<List<Document>> GetAllAsync(CancellationToken ct = default)
        {
            EnsureEncryptedStorage();
            await using var db = DbFactory.Create();
            var items = await db.Set<Document>()
                .AsNoTracking()
                .ToListAsync(ct);
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Loaded {Count} documents from storage.", items.Count);
            }
            return items;
        }

        /// <summary>
        /// Every rejected path throws the same InvalidOperationException message, and a path that
        /// resolves but has no file throws FileNotFoundException. An encrypted file is decrypted to
        /// a new temporary file whose path is returned; any other path is returned as it stands.
        /// </summary>
        public string PrepareDocumentForOpen(string storageRelPath)
        {
            EnsureEncryptedStorage();
            if (string.IsNullOrWhiteSpace(storageRelPath))
            {
                throw new InvalidOperationException("Ugyldig dokumentsti.");
            }

            // Checked first because Path.Combine with a rooted path or "..\.." segments would
            // resolve outside the roots.
            if (!IsSafeStorageRelPath(storageRelPath))
            {
                throw new InvalidOperationException("Ugyldig dokumentsti.");
            }

            var sourcePath = Path.GetFullPath(ResolveFullPath(storageRelPath));
            // The resolved file may lie under the legacy root, so either root is accepted here,
            // even though IsSafeStorageRelPath checks only against the scoped root.
            if (!IsPathUnderRoot(sourcePath, _scopedStorageRoot) && !IsPathUnderRoot(sourcePath, _legacyStorageRoot))
            {
                throw new InvalidOperationException("Ugyldig dokumentsti.");
            }

            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Dokumentfilen ble ikke funnet.", sourcePath);
            }

            // Unencrypted files are returned in place, so the caller gets the stored file itself
            // and not a copy.
            if (!IsEncryptedRelPath(storageRelPath))
            {
                return sourcePath;
            }

            var tempPath = GetTempPathForOpen(storageRelPath);
            DecryptFile(sourcePath, tempPath);
            return tempPath;
        }

        /// <summary>
        /// The separator is appended so that a sibling such as "Docs2" does not pass as lying under
        /// "Docs". The comparison ignores case.
        /// </summary>
        private static bool IsPathUnderRoot(string fullPath, string rootPath)
        {
            var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsSafeStorageRelPath(string storageRelPath)
        {
            if (Path.IsPathRooted(storageRelPath))
            {
                return false;
            }

            var combined = Path.Combine(_scopedStorageRoot, storageRelPath);
            var fullPath = Path.GetFullPath(combined);
            return IsPathUnderRoot(fullPath, _scopedStorageRoot);
        }

        /// <summary>
        /// Case-insensitive, so ".KENC" also counts as encrypted.
        /// </summary>
        private static bool IsEncryptedRelPath(string relPath)
        {
            return relPath.EndsWith(EncryptedExtension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For a provider whose name is "Foo" and a document id d, this gives
        /// "upload:foo:document:" followed by d in hyphenated "D" form.
        /// </summary>
        private static string BuildExternalUploadStatusKey(ExternalRecruitmentProvider provider, Guid documentId)
        {
            return $"{ExternalUploadStatusPrefix}{provider.ToString().ToLowerInvariant()}:document:{documentId:D}";
        }

        /// <summary>
        /// Rebuilds the same prefix as BuildExternalUploadStatusKey and parses the rest as a Guid.
        /// The prefix match is case-sensitive, so it depends on the key builder's lower-casing.
        /// </summary>
        private static bool TryParseDocumentIdFromExternalUploadStatusKey(
            string key,
            ExternalRecruitmentProvider provider,
            out Guid documentId)
        {
            documentId = Guid.Empty;
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            var prefix = ExternalUploadStatusPrefix + provider.ToString().ToLowerInvariant() + ":document:";
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }

            return Guid.TryParse(key[prefix.Length..], out documentId);
        }

        /// <summary>
        /// Reading is case-insensitive about property names, unlike the serializer options used for
        /// writing. Any parse failure gives null.
        /// </summary>
        private static ExternalDocumentUploadStatus? DeserializeExternalStatus(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            try
            {
                var parsed = JsonSerializer.Deserialize<ExternalDocumentUploadStatus>(value, JsonSerializerOptionHelper.PropertyNameCaseInsensitive);
                return parsed is null ? null : NormalizeExternalUploadStatus(parsed);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The with expression returns a copy; only LastAttemptedAtUtc differs from the input.
        /// </summary>
        private static ExternalDocumentUploadStatus NormalizeExternalUploadStatus(ExternalDocumentUploadStatus status)
        {
            return status with
            {
                LastAttemptedAtUtc = NormalizeUtc(status.LastAttemptedAtUtc)
            };
        }

        /// <summary>
        /// A Local value is converted, so 12:00 local at UTC+1 becomes 11:00 UTC. An Unspecified
        /// value is taken as already UTC and keeps its clock time.
        /// </summary>
        private static DateTime NormalizeUtc(DateTime value)
        {
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// Temp copies go under LocalApplicationData, then company, app, "Temp" and "Docs", a
        /// folder outside both document roots. The ".kenc" suffix is dropped, so "cv/{id}.pdf.kenc"
        /// opens as "{guid}_{id}.pdf" with its real extension.
        /// </summary>
        private static string GetTempPathForOpen(string storageRelPath)
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Resource1.Companyname,
                Resource1.Appname,
                "Temp",
                "Docs");

            Directory.CreateDirectory(root);
            // Runs on every open, so old decrypted copies are pruned without a separate job.
            CleanupTempDirectory(root);

            var fileName = Path.GetFileName(storageRelPath);
            if (fileName.EndsWith(EncryptedExtension, StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName[..^EncryptedExtension.Length];
            }

            // The random prefix gives each open its own file, so opening the same document twice
            // does not write over a copy that is still in use.
            var uniqueName = $"{Guid.NewGuid():N}_{fileName}";
            return Path.Combine(root, uniqueName);
        }

        /// <summary>
        /// Deletes files last written more than 7 days ago. Any error, such as a file still open,
        /// stops the sweep silently.
        /// </summary>
        private static void CleanupTempDirectory(string tempRoot)
        {
            try
            {
                var cutoff = DateTime.UtcNow.AddDays(-7);
                foreach (var file in Directory.EnumerateFiles(tempRoot))
                {
                    var info = new FileInfo(file);
                    if (info.LastWriteTimeUtc < cutoff)
                    {
                        info.Delete();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites the whole file with random bytes before deleting it. Overwrite errors are
        /// swallowed, and the delete in finally is still attempted.
        /// </summary>
        private static void SecureDeleteFile(string path)
        {
            try
            {
                var length = new FileInfo(path).Length;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[8192];
                    var remaining = length;
                    while (remaining > 0)
                    {
                        // The last chunk is partial: a 20000-byte file is written as 8192, 8192
                        // and 3616 bytes.
                        var write = (int)Math.Min(buffer.Length, remaining);
                        RandomNumberGenerator.Fill(buffer.AsSpan(0, write));
                        stream.Write(buffer, 0, write);
                        remaining -= write;
                    }
                    // Flush(true) pushes the random bytes through to the disk before the file is
                    // deleted.
                    stream.Flush(true);
                }
            }
            catch
            {
            }
            finally
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Used by the migration to encrypt plain files already on disk; imports use
        /// EncryptBytesToFile.
        /// </summary>
        private static void EncryptFile(string sourcePath, string destPath)
        {
            // The platform checks throw before ProtectBytes or UnprotectBytes, which are marked as
            // Windows-only, can be reached.
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Document encryption is only supported on Windows.");
            }

            var data = File.ReadAllBytes(sourcePath);
            var protectedBytes = ProtectBytes(data);
            File.WriteAllBytes(destPath, protectedBytes);
        }

        private static void EncryptBytesToFile(byte[] sourceContent, string destPath)
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Document encryption is only supported on Windows.");
            }

            var protectedBytes = ProtectBytes(sourceContent);
            File.WriteAllBytes(destPath, protectedBytes);
        }

        /// <summary>
        /// Writes the decrypted bytes in full to destPath and replaces any file already there.
        /// </summary>
        private static void DecryptFile(string sourcePath, string destPath)
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Document decryption is only supported on Windows.");
            }

            var encrypted = File.ReadAllBytes(sourcePath);
            var data = UnprotectBytes(encrypted);
            File.WriteAllBytes(destPath, data);
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static byte[] ProtectBytes(byte[] data)
        {
            // CurrentUser scope means only the same Windows user profile can decrypt the file. No
            // extra entropy is used, so the user's key alone protects it.
            return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static byte[] UnprotectBytes(byte[] data)
        {
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. It first copies encrypted legacy files into
        /// the scoped root, then encrypts every row whose file is still plain, saving all path
        /// changes at once.
        /// </summary>
        private void EnsureEncryptedStorage()
        {
            // Runs the storage check at most once at a time per instance, so each instance checks
            // the storage of its own database. 0 means not started or failed, 1 means in progress,
            // 2 means done. A caller arriving while another thread holds state 1 returns at once
            // without waiting, so it may run before the files are migrated.
            if (Interlocked.CompareExchange(ref _migrationState, 1, 0) != 0)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(_scopedStorageRoot);
                using var db = DbFactory.Create();
                // Legacy copies come first, so rows that are already encrypted find their file
                // under the scoped root before the plain rows are handled.
                EnsureScopedStorageForEncryptedDocuments(db);
                // Selects rows whose stored path does not end in the encrypted extension, compared
                // case-insensitively.
                var docs = db.Documents
                    .Where(d => !string.IsNullOrWhiteSpace(d.StorageRelPath) && !EF.Functions.Like(d.StorageRelPath.ToLower(), "%" + EncryptedExtension))
                    .ToList();
                // Returning here leaves the state at 1, which, like 2, makes later calls skip the
                // check.
                if (docs.Count == 0)
                {
                    return;
                }

                var migratedSourcePaths = new List<string>();
                foreach (var doc in docs)
                {
                    var relPath = doc.StorageRelPath;
                    // The plain file may be in either root; the encrypted copy is always written
                    // to the scoped root.
                    var sourcePath = ResolveExistingFullPath(relPath);
                    if (string.IsNullOrWhiteSpace(sourcePath))
                    {
                        if (Logger.IsEnabled(LogLevel.Warning))
                        {
                            Logger.LogWarning("Document file missing during migration: {Path}", ResolveScopedFullPath(relPath).RedactPath());
                        }
                        continue;
                    }

                    // For example, "cv/abc.pdf" becomes "cv/abc.pdf.kenc", which
                    // IsEncryptedRelPath then matches.
                    var newRelPath = relPath + EncryptedExtension;
                    var newFullPath = ResolveScopedFullPath(newRelPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(newFullPath)!);
                    try
                    {
                        // A failure here is logged and skipped; that row keeps its plain path and
                        // is tried again on a later run.
                        EncryptFile(sourcePath, newFullPath);
                        doc.StorageRelPath = newRelPath;
                        doc.UpdatedAtUtc = DateTime.UtcNow;
                        // The plain source is deleted only after SaveChanges. If saving fails, the
                        // rows keep their plain paths and plain files, and the next run encrypts
                        // them again over the copies left on disk.
                        migratedSourcePaths.Add(sourcePath);
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsEnabled(LogLevel.Warning))
                        {
                            Logger.LogWarning(ex, "Failed to migrate document {DocumentId} to encrypted storage.", doc.Id);
                        }
                    }
                }

                // One save covers every migrated row. If it throws, the catch below resets the
                // state to 0, and the plain source files are not deleted.
                db.SaveChanges();
                migratedSourcePaths.ForEach(TryDelete);
                // State 2 is set only after the save, so a failed run can be retried by the next
                // call.
                Interlocked.Exchange(ref _migrationState, 2);
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _migrationState, 0);
                if (Logger.IsEnabled(LogLevel.Warning))
                {
                    Logger.LogWarning(ex, "Failed to ensure encrypted storage.");
                }
            }
        }

        /// <summary>
        /// Copies encrypted files that exist only under the legacy root into the scoped root. The
        /// legacy file stays where it is, and DeleteAsync later removes both copies.
        /// </summary>
        private void EnsureScopedStorageForEncryptedDocuments(LordadexContext db)
        {
            var encryptedDocPaths = db.Documents
                .AsNoTracking()
                .Where(d => !string.IsNullOrWhiteSpace(d.StorageRelPath) && EF.Functions.Like(d.StorageRelPath.ToLower(), "%" + EncryptedExtension))
                .Select(d => d.StorageRelPath)
                .ToList();

            foreach (var relPath in encryptedDocPaths)
            {
                var scopedPath = ResolveScopedFullPath(relPath);
                if (File.Exists(scopedPath))
                {
                    continue;
                }

                var legacyPath = ResolveLegacyFullPath(relPath);
                if (!File.Exists(legacyPath))
                {
                    continue;
                }

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(scopedPath)!);
                    // With overwrite: false, an existing scoped file is never replaced; the copy
                    // then throws IOException, which the handler below ignores.
                    File.Copy(legacyPath, scopedPath, overwrite: false);
                    if (Logger.IsEnabled(LogLevel.Information))
                    {
                        Logger.LogInformation(
                            "Copied legacy document file {LegacyPath} to scoped storage {ScopedPath}.",
                            legacyPath.RedactPath(),
                            scopedPath.RedactPath());
                    }
                }
                catch (IOException)
                {
                    // Another process may have copied first.
                }
                catch (Exception ex)
                {
                    if (Logger.IsEnabled(LogLevel.Warning))
                    {
                        Logger.LogWarning(
                            ex,
                            "Failed to copy legacy document file {LegacyPath} to scoped storage.",
                            legacyPath.RedactPath());
                    }
                }
            }
        }
    }
}
