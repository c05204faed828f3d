/*
 * Kinds of event a TimelineItem can represent.
 */
namespace Lordadex.Data.Entities;

public enum TimelineType
{
    StageChange,
    Interview,
    Task,
    Document,
    Salary
}
