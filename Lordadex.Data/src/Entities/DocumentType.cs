/*
 * Document kinds; names mirror the four ApplicationDocumentRole values.
 */
namespace Lordadex.Data.Entities;

public enum DocumentType
{
    CV,
    LETTER,
    ATTACHMENT,
    JOB_POSTING_SNAPSHOT
}
