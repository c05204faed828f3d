/*
 * Builds a Word application letter from a stored template and saves it as a document linked to a
 * job application. GenerateAsync loads the application and its job posting and collects the
 * posting's values under merge-field keys. It then resolves which template tags receive which
 * value and fills the template's content controls through the PopulateTemplate overloads. Finally
 * it imports the resulting bytes and links the document to the application, reusing an identical
 * document when the import reports a duplicate. InspectTemplate reads the same document, header
 * and footer parts to list the tags that a mapping can target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Lordadex.Data;
using Lordadex.Data.Entities;
using Lordadex.Domain.Document;
using Lordadex.SharedResources;
using Microsoft.EntityFrameworkCore;

namespace Lordadex.Domain.Application;

/// <summary>
/// Template bytes come from the template store, and saving and linking go through the documents
/// service; this class only transforms XML inside the package.
/// </summary>
public sealed class ApplicationLetterDocumentService(ILordadexDbFactory dbFactory, IDocumentsService documentsService, IApplicationLetterTemplateStore templateStore) : IApplicationLetterDocumentService
{
    private static readonly XNamespace WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace ContentTypesNamespace = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly XNamespace XmlNamespace = XNamespace.Xml;
    /// <summary>
    /// Default tag for the letter body: the default mappings use it, PopulatePart accepts it when
    /// no tag set is given, and the missing-field error names it.
    /// </summary>
    public const string ApplicationTextTag = "Søknadstekst";
    private const string DocumentPartPath = "word/document.xml";
    private const string HeaderPartPrefix = "word/header";
    private const string FooterPartPrefix = "word/footer";
    private const string ContentTypesPartPath = "[Content_Types].xml";
    private const string TemplateMainContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.template.main+xml";
    private const string DocumentMainContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";
    private readonly ILordadexDbFactory _dbFactory = dbFactory;
    private readonly IDocumentsService _documentsService = documentsService;
    private readonly IApplicationLetterTemplateStore _templateStore = templateStore;

    /// <summary>
    /// Validation problems are returned as failure results rather than thrown, so callers only need
    /// to check the result's success flag.
    /// </summary>
    public async Task<ApplicationLetterDocumentResult> GenerateAsync(Guid applicationId, Guid templateId, string draftText, IReadOnlyDictionary<string, string> fieldMappings, CancellationToken ct = default)
    {
        if (applicationId == Guid.Empty) return Failure(T("ApplicationLetterDocumentInvalidApplication", "Invalid application."));
        if (templateId == Guid.Empty) return Failure(T("ApplicationLetterDocumentChooseTemplate", "Select a Word template in Settings before creating the document."));
        if (string.IsNullOrWhiteSpace(draftText)) return Failure(T("ApplicationLetterDocumentDraftEmpty", "The application text is empty."));

        await using var db = _dbFactory.Create();
        var application = await db.Applications
            .AsNoTracking()
            .Include(x => x.JobPosting)
            .FirstOrDefaultAsync(x => x.Id == applicationId, ct)
            .ConfigureAwait(false);
        if (application is null) return Failure(T("ApplicationLetterDocumentApplicationMissing", "The selected application was not found."));

        // The same sanitized name is used as both file name and display name on import.
        var displayName = BuildDisplayName(application.JobPosting.Company, application.JobPosting.Title);
        try
        {
            // Loading happens inside the try block, so IO, access and crypto errors from the store
            // become failure results carrying the exception's message.
            var templateContent = _templateStore.Load(templateId);
            var dataValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [ApplicationLetterMergeFields.ApplicationText] = draftText.Trim(),
                [ApplicationLetterMergeFields.EmployerName] = application.JobPosting.Company ?? string.Empty,
                [ApplicationLetterMergeFields.JobTitle] = application.JobPosting.Title ?? string.Empty,
                [ApplicationLetterMergeFields.SourceProvider] = application.JobPosting.SourceProvider ?? application.Channel ?? string.Empty,
                [ApplicationLetterMergeFields.ApplicationDate] = DateTime.Today.ToString("dd.MM.yyyy"),
                [ApplicationLetterMergeFields.Location] = application.JobPosting.Location ?? string.Empty,
                [ApplicationLetterMergeFields.DeadlineDate] = application.JobPosting.DeadlineDate?.ToString("dd.MM.yyyy") ?? string.Empty,
                [ApplicationLetterMergeFields.JobUrl] = application.JobPosting.Url ?? string.Empty,
                [ApplicationLetterMergeFields.Empty] = string.Empty
            };
            // An empty caller mapping means "use the built-in tag names"; any non-empty mapping
            // replaces the defaults entirely.
            var mappings = fieldMappings.Count > 0 ? fieldMappings : CreateDefaultMappings();
            // Turns tag → field-key pairs into tag → value pairs; a pair whose field key has no
            // collected value is dropped, so its control is left untouched.
            var mapped = mappings.Where(mapping => dataValues.ContainsKey(mapping.Value)).ToDictionary(mapping => mapping.Key, mapping => dataValues[mapping.Value], StringComparer.OrdinalIgnoreCase);
            var mappedApplicationTextTags = mappings.Where(mapping => string.Equals(mapping.Value, ApplicationLetterMergeFields.ApplicationText, StringComparison.OrdinalIgnoreCase)).Select(mapping => mapping.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // PopulateTemplate throws unless at least one application-text tag is filled, so a
            // mapping without one would always fail later with a less specific message.
            if (mappedApplicationTextTags.Count == 0) return Failure(T("ApplicationLetterTemplateMappingMissingText", "Map at least one template field to application text."));
            var content = PopulateTemplate(templateContent, mapped, mappedApplicationTextTags);
            var result = await _documentsService.ImportAsync(content, displayName, DocumentType.ATTACHMENT, displayName, ct: ct).ConfigureAwait(false);
            // A duplicate import stores nothing new; the existing document is linked instead, and
            // the fourth result argument marks it as reused.
            if (result.Duplicate)
            {
                if (result.ExistingDocumentId is not { } duplicateDocumentId) return Failure(T("ApplicationLetterDocumentDuplicateMissingId", "The identical document could not be reused."));
                var duplicateLinked = await _documentsService.LinkDocumentAsync(applicationId, duplicateDocumentId, ApplicationDocumentRole.LETTER_USED).ConfigureAwait(false);
                return duplicateLinked
                    ? new ApplicationLetterDocumentResult(true, duplicateDocumentId, result.ExistingDisplayName ?? displayName, true)
                    : Failure(T("ApplicationLetterDocumentLinkFailed", "The document could not be linked to the application."));
            }

            // For a fresh import the new document's id is also read from ExistingDocumentId.
            if (!result.Imported || result.ExistingDocumentId is not { } documentId) return Failure(T("ApplicationLetterDocumentSaveFailed", "The document could not be saved."));
            var linked = await _documentsService.LinkDocumentAsync(applicationId, documentId, ApplicationDocumentRole.LETTER_USED).ConfigureAwait(false);
            if (!linked)
            {
                // The document was created by this call, so it is removed again rather than left
                // behind without a link to any application.
                await _documentsService.DeleteAsync(documentId, ct).ConfigureAwait(false);
                return Failure(T("ApplicationLetterDocumentLinkFailed", "The document could not be linked to the application."));
            }

            return new ApplicationLetterDocumentResult(true, documentId, displayName);
        }
        catch (InvalidDataException exception)
        {
            return Failure(exception.Message);
        }
        catch (IOException exception)
        {
            return Failure(exception.Message);
        }
        catch (UnauthorizedAccessException exception)
        {
            return Failure(exception.Message);
        }
        catch (CryptographicException exception)
        {
            return Failure(exception.Message);
        }
    }
    public ManagedApplicationLetterTemplate ImportTemplate(string sourcePath) => _templateStore.Import(sourcePath);
    public bool TemplateExists(Guid templateId) => _templateStore.Exists(templateId);
    public void DeleteTemplate(Guid templateId) => _templateStore.Delete(templateId);

    /// <summary>
    /// Rejects blank or missing paths before reading, so the caller gets a FileNotFoundException
    /// carrying the path.
    /// </summary>
    public IReadOnlyList<ApplicationLetterTemplateField> InspectTemplate(string templatePath)
    {
        if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
            throw new FileNotFoundException(T("ApplicationLetterDocumentTemplateMissing", "The selected Word template does not exist."), templatePath);
        return InspectTemplate(File.ReadAllBytes(templatePath));
    }

    public IReadOnlyList<ApplicationLetterTemplateField> InspectTemplate(Guid templateId) => InspectTemplate(_templateStore.Load(templateId));
    /// <summary>
    /// Collects every tagged content control from the document, header and footer parts, trimming
    /// tag and alias and using the tag as label when the alias is blank. Controls without a tag are
    /// skipped. Tags are de-duplicated case-insensitively, keeping the first in archive order; for
    /// example "Dato" in a header and "dato" in the body yield one field.
    /// </summary>
    private static IReadOnlyList<ApplicationLetterTemplateField> InspectTemplate(byte[] templateContent)
    {
        using var stream = new MemoryStream(templateContent, false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        if (archive.GetEntry(DocumentPartPath) is null)
            throw new InvalidDataException(T("ApplicationLetterDocumentContentMissing", "The Word template has no document content."));
        return GetMergePartPaths(archive)
            .Select(path => LoadXml(archive.GetEntry(path)))
            .SelectMany(document => document.Descendants(WordNamespace + "sdt")
                .Select(contentControl =>
                {
                    var properties = contentControl.Element(WordNamespace + "sdtPr");
                    var tag = properties?.Element(WordNamespace + "tag")?.Attribute(WordNamespace + "val")?.Value?.Trim();
                    var alias = properties?.Element(WordNamespace + "alias")?.Attribute(WordNamespace + "val")?.Value?.Trim();
                    return string.IsNullOrWhiteSpace(tag) ? null : new ApplicationLetterTemplateField(tag, string.IsNullOrWhiteSpace(alias) ? tag : alias);
                })
                .Where(field => field is not null)
                .Cast<ApplicationLetterTemplateField>())
            .GroupBy(field => field.Tag, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }
    /// <summary>
    /// Works on a file on disk and rewrites it in place.
    /// </summary>
    internal static void PopulateTemplate(string documentPath, IReadOnlyDictionary<string, string> values, IReadOnlySet<string>? applicationTextTags = null)
    {
        using var archive = ZipFile.Open(documentPath, ZipArchiveMode.Update);
        PopulateTemplate(archive, values, applicationTextTags);
    }

    /// <summary>
    /// The bytes are copied into a growable MemoryStream because one built directly on the array
    /// has a fixed size and could not hold rewritten entries. The archive is opened with leaveOpen
    /// and disposed in its own block, because disposal writes the central directory, which must
    /// happen before ToArray reads the stream.
    /// </summary>
    internal static byte[] PopulateTemplate(byte[] templateContent, IReadOnlyDictionary<string, string> values, IReadOnlySet<string>? applicationTextTags = null)
    {
        using var source = new MemoryStream();
        source.Write(templateContent);
        source.Position = 0;
        using (var archive = new ZipArchive(source, ZipArchiveMode.Update, true))
            PopulateTemplate(archive, values, applicationTextTags);
        return source.ToArray();
    }

    /// <summary>
    /// Switches the main content type first, then rewrites every merge part, even unchanged ones.
    /// The run fails if no application-text control was filled in any part; with no tag set given,
    /// the message names only the default tag.
    /// </summary>
    private static void PopulateTemplate(ZipArchive archive, IReadOnlyDictionary<string, string> values, IReadOnlySet<string>? applicationTextTags)
    {
        UpdateMainContentType(archive);
        var replaced = false;
        foreach (var path in GetMergePartPaths(archive))
        {
            var document = LoadXml(archive.GetEntry(path));
            replaced |= PopulatePart(document, values, applicationTextTags);
            ReplaceEntry(archive, path, document);
        }
        if (!replaced)
        {
            var format = T("ApplicationLetterDocumentTextFieldMissingFormat", "The Word template is missing the mapped application text field: '{0}'.");
            var joinedTags = string.Join(", ", applicationTextTags ?? new HashSet<string> { ApplicationTextTag });
            throw new InvalidDataException(string.Format(format, joinedTags));
        }
    }

    /// <summary>
    /// The control list is copied first because replacements can detach controls or their parent
    /// paragraphs while looping. Tags missing from values are skipped. Only controls that allow
    /// paragraphs count toward the return value, so filling employer or date alone does not satisfy
    /// the caller's check. Without an explicit tag set, the default tag and "ApplicationText" are
    /// the ones treated as letter body.
    /// </summary>
    private static bool PopulatePart(XDocument document, IReadOnlyDictionary<string, string> values, IReadOnlySet<string>? applicationTextTags)
    {
        var replaced = false;
        foreach (var contentControl in document.Descendants(WordNamespace + "sdt").ToList())
        {
            var tag = contentControl.Element(WordNamespace + "sdtPr")?.Element(WordNamespace + "tag")?.Attribute(WordNamespace + "val")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(tag) || !values.TryGetValue(tag, out var value)) continue;
            var allowsParagraphs = applicationTextTags is { } tags
                ? tags.Contains(tag)
                : string.Equals(tag, ApplicationTextTag, StringComparison.OrdinalIgnoreCase) || string.Equals(tag, "ApplicationText", StringComparison.OrdinalIgnoreCase);
            ReplaceContentControlText(contentControl, value, allowsParagraphs);
            replaced |= allowsParagraphs;
        }
        return replaced;
    }

    /// <summary>
    /// Matches "word/document.xml" exactly plus entries such as "word/header1.xml" or
    /// "word/footer2.xml"; relationship files like "word/_rels/header1.xml.rels" do not start with
    /// the prefixes. The list is built up front because ReplaceEntry deletes and creates entries,
    /// which would break a live enumeration of archive.Entries.
    /// </summary>
    private static IReadOnlyList<string> GetMergePartPaths(ZipArchive archive)
    {
        var paths = new List<string>();
        paths.AddRange(archive.Entries.Select(entry => entry.FullName).Where(path => string.Equals(path, DocumentPartPath, StringComparison.OrdinalIgnoreCase) ||
                                       path.StartsWith(HeaderPartPrefix, StringComparison.OrdinalIgnoreCase) && path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
                                       path.StartsWith(FooterPartPrefix, StringComparison.OrdinalIgnoreCase) && path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)));
        return paths;
    }

    /// <summary>
    /// Requires an Override for "/word/document.xml" whose type is either the template or the
    /// document main type, and otherwise throws. It then sets the document type so that a filled
    /// template (.dotx) is saved as a regular document (.docx).
    /// </summary>
    private static void UpdateMainContentType(ZipArchive archive)
    {
        var contentTypes = LoadXml(archive.GetEntry(ContentTypesPartPath) ?? throw new InvalidDataException(T("ApplicationLetterDocumentContentTypesMissing", "The Word template has no content type definition.")));
        var mainPart = contentTypes.Descendants(ContentTypesNamespace + "Override")
            .FirstOrDefault(x => string.Equals(x.Attribute("PartName")?.Value, "/word/document.xml", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException(T("ApplicationLetterDocumentMainPartMissing", "The Word template has no main document definition."));
        var contentType = mainPart.Attribute("ContentType");
        if (contentType is null || (!string.Equals(contentType.Value, TemplateMainContentType, StringComparison.OrdinalIgnoreCase) && !string.Equals(contentType.Value, DocumentMainContentType, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(T("ApplicationLetterDocumentInvalidTemplate", "The file is not a valid Word template."));

        contentType.Value = DocumentMainContentType;
        ReplaceEntry(archive, ContentTypesPartPath, contentTypes);
    }

    /// <summary>
    /// PreserveWhitespace keeps spaces inside text elements that Word treats as significant.
    /// </summary>
    private static XDocument LoadXml(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// The entry is deleted and recreated because the archive API has no in-place overwrite. The
    /// fixed timestamp is the earliest date a ZIP entry can store, so rewritten entries do not
    /// carry the generation time. DisableFormatting writes the tree without adding indentation.
    /// </summary>
    private static void ReplaceEntry(ZipArchive archive, string path, XDocument document)
    {
        archive.GetEntry(path)?.Delete();
        var entry = archive.CreateEntry(path, CompressionLevel.Optimal);
        entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
        using var stream = entry.Open();
        document.Save(stream, SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Removing showingPlcHdr stops Word from treating the new text as placeholder content. The
    /// first run's and first paragraph's properties are deep-copied before content is cleared so
    /// the inserted text keeps the template's formatting, minus the PlaceholderText style. When
    /// paragraph replacement does not apply, all lines go into one run separated by line breaks:
    /// "Hei\r\nTakk" becomes text "Hei", a break, then text "Takk".
    /// </summary>
    private static void ReplaceContentControlText(XElement contentControl, string value, bool useParagraphs)
    {
        var properties = contentControl.Element(WordNamespace + "sdtPr");
        properties?.Elements(WordNamespace + "showingPlcHdr").Remove();
        var content = contentControl.Element(WordNamespace + "sdtContent") ?? throw new InvalidDataException(T("ApplicationLetterDocumentInvalidControl", "The Word template contains an invalid content control."));
        var runProperties = content.Descendants(WordNamespace + "r")
            .FirstOrDefault()?.Element(WordNamespace + "rPr");
        runProperties = runProperties is null ? null : new XElement(runProperties);
        runProperties?.Elements(WordNamespace + "rStyle")
            .Where(style => string.Equals(style.Attribute(WordNamespace + "val")?.Value, "PlaceholderText", StringComparison.OrdinalIgnoreCase))
            .Remove();
        var contentParagraphProperties = content.Elements(WordNamespace + "p").FirstOrDefault()?.Element(WordNamespace + "pPr");
        contentParagraphProperties = contentParagraphProperties is null ? null : new XElement(contentParagraphProperties);

        if (useParagraphs && TryReplaceWithParagraphs(contentControl, content, value, contentParagraphProperties, runProperties)) return;

        content.RemoveNodes();
        var run = new XElement(WordNamespace + "r");
        if (runProperties is not null) run.Add(runProperties);
        var lines = NormalizeLineEndings(value).Split('\n');
        for (int index = 0; index < lines.Length; index++)
        {
            if (index > 0) run.Add(new XElement(WordNamespace + "br"));
            run.Add(new XElement(WordNamespace + "t", new XAttribute(XmlNamespace + "space", "preserve"), lines[index]));
        }
        if (contentParagraphProperties is null)
        {
            content.Add(run);
            return;
        }
        var paragraph = new XElement(WordNamespace + "p", contentParagraphProperties, run);
        content.Add(paragraph);
    }

    /// <summary>
    /// Handles two layouts. A block control whose content holds paragraphs has that content
    /// replaced by one paragraph per line. An inline control that is alone in its paragraph, apart
    /// from pPr, has the whole parent paragraph, control included, replaced by the new paragraphs
    /// using the parent's properties. Any other layout returns false so the caller falls back to
    /// line breaks. For example, "A\n\nB" yields three paragraphs, the middle one empty.
    /// </summary>
    private static bool TryReplaceWithParagraphs(XElement contentControl, XElement content, string value, XElement? contentParagraphProperties, XElement? runProperties)
    {
        var hasParagraphs = content.Elements(WordNamespace + "p").Any();
        var parentParagraph = contentControl.Parent?.Name == WordNamespace + "p" ? contentControl.Parent : null;
        var standaloneParagraph = parentParagraph is not null && !parentParagraph.Elements().Any(element => element != contentControl && element.Name != WordNamespace + "pPr");
        if (!hasParagraphs && !standaloneParagraph) return false;

        var paragraphProperties = hasParagraphs
            ? contentParagraphProperties
            : parentParagraph?.Element(WordNamespace + "pPr") is { } properties ? new XElement(properties) : null;
        var paragraphs = NormalizeLineEndings(value).Split('\n').Select(line => CreateParagraph(line, paragraphProperties, runProperties)).ToList();
        if (hasParagraphs)
            content.ReplaceNodes(paragraphs);
        else
            parentParagraph!.ReplaceWith(paragraphs);
        return true;
    }

    /// <summary>
    /// Each paragraph gets its own copies of the property elements, so no two paragraphs share one
    /// element.
    /// </summary>
    private static XElement CreateParagraph(string text, XElement? paragraphProperties, XElement? runProperties)
    {
        var run = new XElement(WordNamespace + "r");
        if (runProperties is not null) run.Add(new XElement(runProperties));
        run.Add(new XElement(WordNamespace + "t", new XAttribute(XmlNamespace + "space", "preserve"), text));
        var paragraph = new XElement(WordNamespace + "p");
        if (paragraphProperties is not null) paragraph.Add(new XElement(paragraphProperties));
        paragraph.Add(run);
        return paragraph;
    }
    /// <summary>
    /// CRLF is replaced before lone CR so a pair becomes one newline, not two: "a\r\nb\rc" becomes
    /// "a\nb\nc".
    /// </summary>
    private static string NormalizeLineEndings(string value) => value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    /// <summary>
    /// Every character invalid in a file name becomes '-', so company "A/S Nord" and title "Dev"
    /// give "Søknad - A-S Nord - Dev.docx"; a null part simply concatenates as empty.
    /// </summary>
    private static string BuildDisplayName(string company, string title)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(("Søknad - " + company + " - " + title)
            .Select(character => invalidChars.Contains(character) ? '-' : character)
            .ToArray()) + ".docx";
    }
    
    /// <summary>
    /// Several tag spellings point to the same field so common templates work without setup. Case
    /// is ignored. "Kontaktperson" maps to the empty field, which clears that control instead of
    /// leaving its placeholder.
    /// </summary>
    private static Dictionary<string, string> CreateDefaultMappings() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["Arbeidsgivers navn"] = ApplicationLetterMergeFields.EmployerName,
        ["arbeidsgiver"] = ApplicationLetterMergeFields.EmployerName,
        ["EmployerName"] = ApplicationLetterMergeFields.EmployerName,
        ["Kontaktperson"] = ApplicationLetterMergeFields.Empty,
        ["Stillingstittel1"] = ApplicationLetterMergeFields.JobTitle,
        ["Stillingstittel2"] = ApplicationLetterMergeFields.JobTitle,
        ["JobTitle"] = ApplicationLetterMergeFields.JobTitle,
        ["utlysningsmedium"] = ApplicationLetterMergeFields.SourceProvider,
        ["SourceProvider"] = ApplicationLetterMergeFields.SourceProvider,
        ["Dato"] = ApplicationLetterMergeFields.ApplicationDate,
        ["ApplicationDate"] = ApplicationLetterMergeFields.ApplicationDate,
        [ApplicationTextTag] = ApplicationLetterMergeFields.ApplicationText,
        ["ApplicationText"] = ApplicationLetterMergeFields.ApplicationText
    };

    /// <summary>
    /// Failure results carry no document id, no display name and the reuse flag false, with the
    /// message last.
    /// </summary>
    private static ApplicationLetterDocumentResult Failure(string message) => new(false, null, null, false, message);
    /// <summary>
    /// Passes the resource key and the fallback text together to ResourceText.L.
    /// </summary>
    private static string T(string key, string fallback) => ResourceText.L(key, fallback);
}
