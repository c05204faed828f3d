/*
 * Shared string constants: date format patterns, fixed type names, status labels and filter
 * strings that pair a description with semicolon-separated patterns.
 */
namespace Lordadex.Shared;

public static class Formats
{
    /// <summary>
    /// HH is 24-hour, so five past two in the afternoon prints as 14:05.
    /// </summary>
    public const string FormatDateTime = "yyyy-MM-dd HH:mm";
    public const string FormatDate = "yyyy-MM-dd";
}

public static class Texts
{
    public const string CompanyName = "Cynomex Consulting";
    public const string ProductName = "Lordadex";

    // Default type name for single-document fields.
    public const string Dokument = "Dokument";

    // Other fixed type names.
    public const string Lønn = "Lønn";
    public const string Tilbud = "Tilbud";
    public const string Mål = "Mål";
    public const string Intervju = "Intervju";

    public const string OfdFilter = "Dokumenter|*.pdf;*.doc;*.docx;*.txt;*.rtf|Alle filer|*.*";

    public const string Pågår = "Pågår";
    public const string Levert = "Levert";
    public const string Ferdig = "Ferdig";

    /// <summary>
    /// Two description|pattern pairs: the license extension first, then all files.
    /// </summary>
    public const string FilterLicense = "Lordadex license (*.lordadex-license)|*.lordadex-license|All files (*.*)|*.*";
}
