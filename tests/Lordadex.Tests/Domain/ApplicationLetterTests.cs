/*
 * Exercises the application-letter service against a small Word template that is built in memory
 * as a zip of three XML parts. BuildTemplate supplies the bytes for every test: they are written
 * to disk for InspectTemplate and the template store, passed straight to PopulateTemplate, or
 * handed back by BytesTemplateStore to GenerateAsync. ReadPart reopens a merged package and parses
 * one part so assertions can query its XML. GenerateAsync and the store's Import are expected to
 * fail at the encrypted or platform-bound step off Windows, so those tests check the refusals that
 * come first and then the message of that last step.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Lordadex.Domain.Application;
using Lordadex.Domain.Document;

namespace Lordadex.Tests.Domain;

public class ApplicationLetterTests
{
    /// <summary>
    /// The main WordprocessingML namespace. BuildTemplate binds the w prefix to it and the
    /// assertions build XNames from it, so both must stay in step.
    /// </summary>
    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>A minimal .dotx: an inline employer field, a block text field, and a job title in the header.</summary>
    private static byte[] BuildTemplate()
    {
        // Builds a content control. The alias element is written only when one is given, and
        // showingPlcHdr marks the content as placeholder text, which the merge test expects to be
        // stripped.
        static string Sdt(string tag, string? alias, string inner) =>
            $"<w:sdt><w:sdtPr>{(alias is null ? "" : $"<w:alias w:val=\"{alias}\"/>")}<w:tag w:val=\"{tag}\"/><w:showingPlcHdr/></w:sdtPr><w:sdtContent>{inner}</w:sdtContent></w:sdt>";
        // A placeholder run with the PlaceholderText character style and bold. The merge test
        // expects the style to go while the bold stays.
        var run = "<w:r><w:rPr><w:rStyle w:val=\"PlaceholderText\"/><w:b/></w:rPr><w:t>Klikk her</w:t></w:r>";
        // EmployerName appears twice, with aliases Arbeidsgiver and Dup, to test de-duplication.
        // Søknadstekst wraps a whole justified paragraph and has no alias, and JobTitle sits in a
        // header part. The content type declares a template, which the merge must switch to a
        // document.
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.template.main+xml\"/></Types>",
            ["word/document.xml"] = $"<w:document xmlns:w=\"{W}\"><w:body><w:p><w:r><w:t>Til </w:t></w:r>{Sdt("EmployerName", "Arbeidsgiver", run)}</w:p>{Sdt("Søknadstekst", null, $"<w:p><w:pPr><w:jc w:val=\"both\"/></w:pPr>{run}</w:p>")}{Sdt("EmployerName", "Dup", run)}</w:body></w:document>",
            ["word/header1.xml"] = $"<w:hdr xmlns:w=\"{W}\"><w:p>{Sdt("JobTitle", "Stilling", run)}</w:p></w:hdr>",
        };
        using var stream = new MemoryStream();
        // leaveOpen is true so the MemoryStream outlives the archive. The archive must be disposed
        // before ToArray, because the zip central directory is written only on dispose.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var (name, xml) in parts)
            {
                // UTF8Encoding(false) writes no byte-order mark ahead of the XML.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(xml);
            }
        }

        return stream.ToArray();
    }

    private static XDocument ReadPart(byte[] package, string name)
    {
        using var zip = new ZipArchive(new MemoryStream(package));
        using var part = zip.GetEntry(name)!.Open();
        return XDocument.Load(part);
    }

    /// <summary>A template store of the test's own that hands back the given bytes.</summary>
    private sealed class BytesTemplateStore(byte[] content) : IApplicationLetterTemplateStore
    {
        /// <summary>
        /// Every id loads the same bytes and counts as existing, while Import throws and Delete
        /// does nothing.
        /// </summary>
        public ManagedApplicationLetterTemplate Import(string sourcePath) => throw new NotSupportedException();
        public byte[] Load(Guid templateId) => content;
        public bool Exists(Guid templateId) => true;
        public void Delete(Guid templateId) { }
    }

    [Fact]
    public void InspectTemplate_lists_each_content_control_once_with_its_alias()
    {
        var path = Path.Combine(TestSupport.NewFolder(), "letter.dotx");
        File.WriteAllBytes(path, BuildTemplate());
        // Only InspectTemplate runs here, so the documents service is null and the store holds no
        // bytes; the fields are read from the file at path.
        var service = new ApplicationLetterDocumentService(new Lordadex.Data.LordadexDbFactory(TestSupport.NewDbPath()), null!, new BytesTemplateStore([]));

        var fields = service.InspectTemplate(path);

        // The second EmployerName control adds no entry, and its alias Dup loses to the first one.
        // Søknadstekst has no alias, so its tag is reported as its alias.
        Assert.Equal(
            [new("EmployerName", "Arbeidsgiver"), new("Søknadstekst", "Søknadstekst"), new ApplicationLetterTemplateField("JobTitle", "Stilling")],
            fields);
        // A path with no file behind it must raise FileNotFoundException rather than return an
        // empty list.
        Assert.Throws<FileNotFoundException>(() => service.InspectTemplate(path + ".missing"));
    }

    [Fact]
    public void Merge_fills_the_mapped_tags_and_turns_the_letter_text_into_paragraphs()
    {
        // The letter text has a CRLF between its two lines, so the merge should turn it into two
        // paragraphs.
        var values = new Dictionary<string, string> { ["EmployerName"] = "Acme AS", ["Søknadstekst"] = "Hei!\r\nJeg søker.", ["JobTitle"] = "Utvikler" };

        var merged = ApplicationLetterDocumentService.PopulateTemplate(BuildTemplate(), values);

        var doc = ReadPart(merged, "word/document.xml");
        XNamespace w = W;
        var body = doc.Root!.Element(w + "body")!;
        // In document order the first sdtContent is the inline employer control and the second is
        // the letter-text block. ElementAt(1) therefore picks the paragraphs made from the letter
        // text, which relies on the control wrappers surviving the merge.
        var paragraphs = body.Descendants(w + "sdtContent").ElementAt(1).Elements(w + "p").ToList();
        Assert.Equal(["Hei!", "Jeg søker."], paragraphs.Select(p => p.Value));
        Assert.All(paragraphs, p => Assert.Equal("both", p.Element(w + "pPr")!.Element(w + "jc")!.Attribute(w + "val")!.Value));
        // Value joins all text in the paragraph, so this shows the inline control was filled in
        // place beside the literal Til run.
        Assert.Equal("Til Acme AS", body.Elements(w + "p").First().Value);
        // Placeholder markers and the PlaceholderText style must be gone, while direct formatting
        // such as bold is kept.
        Assert.Empty(doc.Descendants(w + "showingPlcHdr"));
        Assert.Empty(doc.Descendants(w + "rStyle"));
        Assert.NotEmpty(doc.Descendants(w + "b"));
        Assert.Equal("Utvikler", ReadPart(merged, "word/header1.xml").Root!.Value);
        // The template's content type contains template.main+xml, so finding document.main+xml
        // shows the package was switched to a document.
        Assert.Contains("document.main+xml", ReadPart(merged, "[Content_Types].xml").ToString());

        // Only EmployerName gets a value here, so the letter-text tag is left unfilled; the merge
        // must fail and name that tag in its message.
        var ex = Assert.Throws<InvalidDataException>(() => ApplicationLetterDocumentService.PopulateTemplate(BuildTemplate(), new Dictionary<string, string> { ["EmployerName"] = "x" }));
        Assert.Contains("Søknadstekst", ex.Message);
    }

    [Fact]
    public async Task GenerateAsync_returns_its_failures_instead_of_throwing()
    {
        var (factory, app) = await TestSupport.NewDbWithApplicationAsync("Acme", "Dev");
        var service = new ApplicationLetterDocumentService(factory, new DocumentsService(factory), new BytesTemplateStore(BuildTemplate()));
        var template = Guid.NewGuid();
        var none = new Dictionary<string, string>();
        // Runs one GenerateAsync call, asserts that it reports failure instead of throwing, and
        // returns its message.
        async Task<string?> Failure(Guid applicationId, string draft, IReadOnlyDictionary<string, string> mapping)
        {
            var result = await service.GenerateAsync(applicationId, template, draft, mapping);
            Assert.False(result.Success);
            return result.ErrorMessage;
        }

        Assert.Equal("Invalid application.", await Failure(Guid.Empty, "text", none));
        Assert.Equal("The application text is empty.", await Failure(app.Id, " ", none));
        Assert.Equal("The selected application was not found.", await Failure(Guid.NewGuid(), "text", none));
        // An empty mapping passes this check, as the later calls show, but a mapping that only
        // names EmployerName is refused.
        Assert.Equal("Map at least one template field to application text.", await Failure(app.Id, "text", new Dictionary<string, string> { ["EmployerName"] = "EmployerName" }));
        // The merged letter goes to the encrypted document store, which refuses off Windows.
        Assert.StartsWith("Kunne ikke lagre dokumentet kryptert", await Failure(app.Id, "Hei!\nJeg søker.", none));
        // An application with no company and no title still reaches the store, so those fields are
        // not needed to generate a letter.
        var bare = await TestSupport.AddApplicationAsync(factory, null, null);
        Assert.StartsWith("Kunne ikke lagre dokumentet kryptert", await Failure(bare.Id, "Hei!", none));
    }

    [Fact]
    public void The_template_store_refuses_off_windows()
    {
        var root = TestSupport.NewFolder();
        var source = Path.Combine(root, "letter.dotx");
        File.WriteAllBytes(source, BuildTemplate());
        // The test never creates the store folder, yet Directory.GetFiles below would throw if it
        // did not exist, so the store makes it.
        var store = new ApplicationLetterTemplateStore(Path.Combine(root, "store"));

        Assert.Throws<PlatformNotSupportedException>(() => store.Import(source));
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "store")));
        // The copy has the same bytes and only a different extension. It fails with
        // InvalidDataException rather than the platform error, so the file type is checked before
        // the platform refusal.
        var docx = Path.ChangeExtension(source, ".docx");
        File.Copy(source, docx);
        Assert.Throws<InvalidDataException>(() => store.Import(docx));
        // Guid.Empty is rejected as invalid data, while a well-formed unknown id finds no file and
        // Exists answers false.
        Assert.Throws<InvalidDataException>(() => store.Load(Guid.Empty));
        Assert.Throws<FileNotFoundException>(() => store.Load(Guid.NewGuid()));
        Assert.False(store.Exists(Guid.NewGuid()));
    }
}
