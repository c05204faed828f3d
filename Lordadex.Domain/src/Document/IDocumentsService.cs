using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lordadex.Contracts.documents;
using Lordadex.Data.Entities;
using Lordadex.Domain.Integrations;

namespace Lordadex.Domain.Document
{
    /// <summary>
    /// Document storage, links to applications and upload state per recruitment system.
    /// </summary>
    public interface IDocumentsService
    {
        /// <summary>Kopplar dokument till ansökan med roll. True om ny länk skapades.</summary>
        Task<bool> LinkDocumentAsync(Guid applicationId, Guid documentId, ApplicationDocumentRole role);

        /// <summary>Tar bort en befintlig länk (dokumentet finns kvar).</summary>
        Task<bool> UnlinkDocumentAsync(Guid applicationDocumentLinkId);
        /// <summary>
        /// Null when the document has no stored path.
        /// </summary>
        Task<string?> GetDocumentStorageRelPathAsync(Guid documentId);
        Task<IReadOnlyList<Guid>> GetLinkedApplicationIdsAsync(
            Guid documentId, CancellationToken ct = default);

        /// <summary>
        /// The map is keyed by document id; ids with no recorded status for the provider may be
        /// absent.
        /// </summary>
        Task<IReadOnlyDictionary<Guid, ExternalDocumentUploadStatus>> GetExternalUploadStatusMapAsync(
            IReadOnlyCollection<Guid> documentIds,
            ExternalRecruitmentProvider provider,
            CancellationToken ct = default);
        /// <summary>
        /// Status is kept per document and provider, so the same file can differ between
        /// recruitment systems.
        /// </summary>
        Task SaveExternalUploadStatusAsync(
            Guid documentId,
            ExternalRecruitmentProvider provider,
            ExternalDocumentUploadStatus status,
            CancellationToken ct = default);
        /// <summary>För grid/listning.</summary>
        Task<IReadOnlyList<DocumentListItemDto>> GetListAsync(CancellationToken ct = default);

        /// <summary>Hämtar metadata för redigering.</summary>
        Task<Lordadex.Data.Entities.Document?> GetByIdAsync(Guid id, CancellationToken ct = default);

        /// <summary>Uppdaterar metadata.</summary>
        Task UpdateMetadataAsync(Guid id, string displayName, DocumentType docType, string? mimeType, CancellationToken ct = default);

        /// <summary>Import med explicit SnapshotType (Contract / JobAdSnapshot / CompanySnapshot / null).</summary>
        Task<ImportDocumentResult> ImportAsync(string sourceFilePath, DocumentType docType, string displayName, SnapshotType? snapshotType = null, CancellationToken ct = default);

        /// <summary>Import från in-memory byte[] (t.ex. fil vald via dialog) med optional SnapshotType.</summary>
        Task<ImportDocumentResult> ImportAsync(byte[] sourceContent, string originalFileName, DocumentType docType, string displayName, SnapshotType? snapshotType = null, CancellationToken ct = default);

        /// <summary>
        /// Whether linked applications or the stored file are removed is up to the implementation.
        /// </summary>
        Task DeleteAsync(Guid id, CancellationToken ct = default);

        /// <summary>
        /// Stored paths are relative; resolve them before touching the file system.
        /// </summary>
        string ResolveFullPath(string storageRelPath);
        bool FileExists(string storageRelPath);


        /// <summary>Om filen är Base64EncodedAes256: dekrypterar till temp om det behövs och lagrar temp-sökvägen. Anropa före öppning av dokument.</summary>
        string PrepareDocumentForOpen(string storageRelPath);
        Task<List<Lordadex.Data.Entities.Document>> GetAllAsync(CancellationToken ct = default);
    }
}
