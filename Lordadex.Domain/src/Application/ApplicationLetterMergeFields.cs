/*
 * Constant names for the merge fields a letter template can be mapped to, covering the letter
 * text, job details, dates and link, plus Empty.
 */
namespace Lordadex.Domain.Application;

public static class ApplicationLetterMergeFields
{
    public const string ApplicationText = "ApplicationText";
    public const string EmployerName = "EmployerName";
    public const string JobTitle = "JobTitle";
    public const string SourceProvider = "SourceProvider";
    public const string ApplicationDate = "ApplicationDate";
    public const string Location = "Location";
    public const string DeadlineDate = "DeadlineDate";
    public const string JobUrl = "JobUrl";
    public const string Empty = "Empty";
}
