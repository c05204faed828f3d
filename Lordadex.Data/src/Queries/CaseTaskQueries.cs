using Lordadex.Data.Entities;

namespace Lordadex.Data.Queries;

/// <summary>
/// A set snooze time takes priority even when it lies after the reminder. For example, a reminder
/// at 09:00 snoozed until 11:00 is not due at 10:00.
/// </summary>
public static class CaseTaskQueries
{
    /// <summary>
    /// Open tasks whose effective activation time has passed as of
    /// <paramref name="nowUtc"/>. A task is due when it is not completed and
    /// its snooze time, or else its reminder time, or else its due date has
    /// passed.
    /// </summary>
    public static IQueryable<CaseTask> DueNow(IQueryable<CaseTask> query, DateTime nowUtc)
        => query.Where(task =>
            task.CompletedAtUtc == null &&
            (
                (task.SnoozedUntilUtc != null && task.SnoozedUntilUtc <= nowUtc) ||
                (task.SnoozedUntilUtc == null && task.ReminderAtUtc != null && task.ReminderAtUtc <= nowUtc) ||
                (task.SnoozedUntilUtc == null && task.ReminderAtUtc == null && task.DueDateUtc != null && task.DueDateUtc <= nowUtc)
            ));
}
