namespace Lordadex.Domain.CaseTask;

/// <summary>
/// A case task row for the list: the task, its application's label and the key the list sorts its
/// status by.
/// </summary>
public sealed record CaseTaskListItem(
    Guid Id,
    Guid ApplicationId,
    string ApplicationDisplay,
    string Company,
    string RoleTitle,
    string TaskName,
    DateTime? DueDateUtc,
    string Status,
    string? Link,
    DateTime UpdatedAtUtc,
    int StatusSortKey);
