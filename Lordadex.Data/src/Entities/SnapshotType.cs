/*
 * Forms a job posting snapshot's content can take.
 */
namespace Lordadex.Data.Entities;

public enum SnapshotType
{
    TEXT,
    HTML,
    FILE
}
