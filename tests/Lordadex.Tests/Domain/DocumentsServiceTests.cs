/*
 * Tests DocumentsService on a fresh database, inserting Document rows directly with
 * AddDocumentAsync so no file or encryption is needed for setup. The service is checked for
 * listing and metadata edits, linking documents to applications, refusing deletes while linked,
 * and keeping upload status per provider. Import is traced in order: a duplicate hash is answered
 * first, the trial storage and count limits come next, and only then the encrypted write, which
 * fails here and leaves no row.
 */
using System.Security.Cryptography;
using Lordadex.Data;
using Lordadex.Data.Entities;
using Lordadex.Domain.Document;
using Lordadex.Domain.Integrations;
using Lordadex.SharedResources;

namespace Lordadex.Tests.Domain;

public class DocumentsServiceTests
{
    /// <summary>
    /// Sha256 is the lowercase hex hash of content when content is given, which lets Import spot
    /// the same bytes as a duplicate; otherwise it stays null. size only feeds SizeBytes, so tests
    /// can set up storage totals without real bytes.
    /// </summary>
    private static async Task<Document> AddDocumentAsync(LordadexDbFactory factory, string name, long size = 10, byte[]? content = null)
    {
        var doc = new Document
        {
            Id = Guid.NewGuid(),
            DisplayName = name,
            OriginalFileName = name + ".pdf",
            StorageRelPath = $"cv/{Guid.NewGuid()}.pdf.kenc",
            SizeBytes = size,
            Sha256 = content is null ? null : Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant(),
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow
        };
        await using var db = factory.Create();
        db.Documents.Add(doc);
        await db.SaveChangesAsync();
        return doc;
    }

    [Fact]
    public async Task Documents_are_listed_read_described_and_linked_to_applications()
    {
        var (factory, app) = await TestSupport.NewDbWithApplicationAsync();
        var doc = await AddDocumentAsync(factory, "CV");
        var service = new DocumentsService(factory);

        var item = Assert.Single(await service.GetListAsync());
        // The listing reports a DocType of CV for a row inserted without a type.
        Assert.Equal((doc.Id, "CV", "CV", "CV.pdf"), (item.Id, item.DisplayName, item.DocType, item.OriginalFileName));
        // The display name is trimmed, and a blank mime type is stored as null.
        await service.UpdateMetadataAsync(doc.Id, "  Søknad  ", DocumentType.LETTER, " ", CancellationToken.None);
        var stored = await service.GetByIdAsync(doc.Id);
        Assert.Equal(("Søknad", DocumentType.LETTER, (string?)null), (stored!.DisplayName, stored.DocType, stored.MimeType));
        Assert.Single(await service.GetAllAsync());
        Assert.Equal(doc.StorageRelPath, await service.GetDocumentStorageRelPathAsync(doc.Id));
        Assert.Null(await service.GetDocumentStorageRelPathAsync(Guid.NewGuid()));

        // The first link sets the role. Linking the same pair again returns true but, as the read
        // below shows, leaves one row with the first role.
        Assert.True(await service.LinkDocumentAsync(app.Id, doc.Id, ApplicationDocumentRole.LETTER_USED));
        Assert.True(await service.LinkDocumentAsync(app.Id, doc.Id, ApplicationDocumentRole.CV_USED));
        // An unknown application or document gives false instead of throwing.
        Assert.False(await service.LinkDocumentAsync(Guid.NewGuid(), doc.Id, ApplicationDocumentRole.CV_USED));
        Assert.False(await service.LinkDocumentAsync(app.Id, Guid.NewGuid(), ApplicationDocumentRole.CV_USED));
        Assert.Equal([app.Id], await service.GetLinkedApplicationIdsAsync(doc.Id));

        Guid linkId;
        await using (var db = factory.Create())
        {
            var link = db.ApplicationDocuments.Single();
            Assert.Equal(ApplicationDocumentRole.LETTER_USED, link.Role);
            linkId = link.Id;
        }

        // Unlinking by link id returns false the second time, once the row is gone.
        Assert.True(await service.UnlinkDocumentAsync(linkId));
        Assert.False(await service.UnlinkDocumentAsync(linkId));
        Assert.Empty(await service.GetLinkedApplicationIdsAsync(doc.Id));
    }

    [Fact]
    public async Task Delete_is_refused_while_an_application_links_the_document()
    {
        var (factory, app) = await TestSupport.NewDbWithApplicationAsync();
        var doc = await AddDocumentAsync(factory, "CV");
        var service = new DocumentsService(factory);
        await service.LinkDocumentAsync(app.Id, doc.Id, ApplicationDocumentRole.CV_USED);

        // While the document is linked, delete throws DocumentInUseException with the resource
        // prefix and keeps the row.
        var ex = await Assert.ThrowsAsync<DocumentInUseException>(() => service.DeleteAsync(doc.Id));
        Assert.StartsWith(Resource1.MsgKanVareKnyttetTilSoknaderPrefix, ex.Message);
        Assert.NotNull(await service.GetByIdAsync(doc.Id));

        await using (var db = factory.Create())
        {
            // This context is used only to read the link id; the unlink itself runs through the
            // service.
            await service.UnlinkDocumentAsync(db.ApplicationDocuments.Single().Id);
        }

        await service.DeleteAsync(doc.Id);
        Assert.Null(await service.GetByIdAsync(doc.Id));
    }

    [Fact]
    public async Task Upload_status_is_saved_per_provider_and_mapped_back_in_utc()
    {
        var (factory, _) = await TestSupport.NewDbWithApplicationAsync();
        var doc = await AddDocumentAsync(factory, "CV");
        var service = new DocumentsService(factory);
        var local = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Local);

        // Two saves for the same document and provider: the later failure replaces the earlier
        // success. The save for Guid.Empty is ignored, as the single AppMetadata row below shows.
        await service.SaveExternalUploadStatusAsync(doc.Id, ExternalRecruitmentProvider.Teamtailor, new ExternalDocumentUploadStatus(true, "u1", "http://x/u1", null, local));
        await service.SaveExternalUploadStatusAsync(doc.Id, ExternalRecruitmentProvider.Teamtailor, new ExternalDocumentUploadStatus(false, null, null, "429", local));
        await service.SaveExternalUploadStatusAsync(Guid.Empty, ExternalRecruitmentProvider.Teamtailor, new ExternalDocumentUploadStatus(true, null, null, null, local));

        // Ids with no saved status are left out of the map rather than given a default entry.
        var map = await service.GetExternalUploadStatusMapAsync([doc.Id, Guid.NewGuid()], ExternalRecruitmentProvider.Teamtailor);
        var status = Assert.Single(map).Value;
        // The time was given in local time and comes back converted to UTC, with Kind set to Utc.
        Assert.Equal((false, "429", local.ToUniversalTime(), DateTimeKind.Utc), (status.Success, status.Message, status.LastAttemptedAtUtc, status.LastAttemptedAtUtc.Kind));
        // Statuses are kept per provider, and an empty id list yields an empty map.
        Assert.Empty(await service.GetExternalUploadStatusMapAsync([doc.Id], ExternalRecruitmentProvider.Webcruiter));
        Assert.Empty(await service.GetExternalUploadStatusMapAsync([], ExternalRecruitmentProvider.Teamtailor));
        await using var db = factory.Create();
        Assert.Single(db.AppMetadata);
    }

    [Fact]
    public async Task Import_finds_a_duplicate_then_applies_the_trial_limits_before_encryption_refuses_here()
    {
        var (factory, _) = await TestSupport.NewDbWithApplicationAsync();
        var service = new DocumentsService(factory);
        var known = new byte[] { 1, 2, 3 };
        // The display name is empty; only the hash of known matters for the duplicate check.
        var existing = await AddDocumentAsync(factory, "", content: known);

        var duplicate = await service.ImportAsync(known, "again.pdf", DocumentType.CV, "Again");
        // A duplicate reports no import, the duplicate flag, and the existing row's id, path and
        // original name rather than the new file's.
        Assert.Equal(new ImportDocumentResult(false, true, existing.Id, existing.StorageRelPath, existing.OriginalFileName), duplicate);

        // Storage trace: 10 bytes already stored plus 1,999,990 makes 2,000,000, and 20 new bytes
        // on top are refused with the storage message.
        var big = await AddDocumentAsync(factory, "big", size: 1_999_990);
        var storage = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ImportAsync(new byte[20], "new.pdf", DocumentType.CV, "New"));
        Assert.Equal(Resource1.MsgTrialStorageExceeded, storage.Message);

        await using (var db = factory.Create())
        {
            db.Documents.Remove(db.Documents.Single(d => d.Id == big.Id));
            await db.SaveChangesAsync();
        }

        // With the large row gone, the limits pass and the encrypted write fails as an IOException
        // wrapping PlatformNotSupportedException; no row is added.
        var refused = await Assert.ThrowsAsync<IOException>(() => service.ImportAsync(new byte[20], "new.pdf", DocumentType.CV, "New"));
        Assert.IsType<PlatformNotSupportedException>(refused.InnerException);
        Assert.Single(await service.GetAllAsync());

        // Four more rows make five documents, which trips the count limit even though the total
        // size is only 50 bytes.
        for (var i = 0; i < 4; i++)
        {
            await AddDocumentAsync(factory, $"d{i}");
        }

        var count = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ImportAsync(new byte[20], "new.pdf", DocumentType.CV, "New"));
        Assert.Equal(Resource1.MsgTrialLimitReachedDocuments, count.Message);
        // Known bytes are still found as a duplicate at the count limit, so the duplicate check
        // runs before the limits.
        Assert.True((await service.ImportAsync(known, "again.pdf", DocumentType.CV, "Again")).Duplicate);
    }

    [Fact]
    public async Task Import_from_a_path_needs_an_existing_file()
    {
        var (factory, _) = await TestSupport.NewDbWithApplicationAsync();
        var service = new DocumentsService(factory);
        // A blank path fails with ArgumentException and a path to no file with
        // FileNotFoundException; the byte overload rejects a blank file name.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ImportAsync(" ", DocumentType.CV, "x"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.ImportAsync(Path.Combine(TestSupport.NewFolder(), "none.pdf"), DocumentType.CV, "x"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.ImportAsync([1], " ", DocumentType.CV, "x"));
    }
}
