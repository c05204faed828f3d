/*
 * Roles a document can play within a single application.
 */
namespace Lordadex.Data.Entities;

public enum ApplicationDocumentRole
{
    CV_USED,
    LETTER_USED,
    ATTACHMENT,
    JOB_POSTING_SNAPSHOT
}
