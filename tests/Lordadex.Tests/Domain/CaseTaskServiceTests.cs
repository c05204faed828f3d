/*
 * Tests CaseTaskService on a fresh database per test from TestSupport. Tasks belong to an
 * application, so each test first creates one and builds its tasks with NewTask. The assertions
 * cover the display text and status sort key on list rows, the five-task trial cap, completion
 * timestamps driven by status text, and the older overloads that return ids and flags.
 */
using Lordadex.Data.Entities;
using Lordadex.Domain.CaseTask;
using Lordadex.SharedResources;
using Microsoft.EntityFrameworkCore;

namespace Lordadex.Tests.Domain;

public class CaseTaskServiceTests
{
    /// <summary>
    /// Each call gets a fresh id. Tests that update or delete keep the instance so they can reuse
    /// that id.
    /// </summary>
    private static CaseTask NewTask(Guid applicationId, string name, string status = "Planlagt") =>
        new() { Id = Guid.NewGuid(), ApplicationId = applicationId, TaskName = name, Status = status };

    [Fact]
    public async Task List_labels_each_task_with_its_application_and_sorts_status_by_key()
    {
        var (factory, app) = await TestSupport.NewDbWithApplicationAsync("Acme", "Dev");
        var untitled = await TestSupport.AddApplicationAsync(factory, "Acme", null);
        var service = new CaseTaskService(factory);
        await service.CreateCaseTaskAsync(NewTask(app.Id, "a", "Planlagt"), CancellationToken.None);
        await service.CreateCaseTaskAsync(NewTask(app.Id, "b", "Ferdig"), CancellationToken.None);
        await service.CreateCaseTaskAsync(NewTask(untitled.Id, "c", "levert"), CancellationToken.None);

        var list = (await service.GetCaseTaskListAsync()).OrderBy(x => x.TaskName).ToList();

        // An application with both company and title shows as company - title. One without a title
        // falls back to Søknad followed by its id.
        Assert.Equal(["Acme - Dev", "Acme - Dev", "Søknad " + untitled.Id], list.Select(x => x.ApplicationDisplay));
        // Sorted by task name a, b and c, the statuses Planlagt, Ferdig and levert map to the keys
        // 0, 3 and 9.
        Assert.Equal([0, 3, 9], list.Select(x => x.StatusSortKey));
    }

    [Fact]
    public async Task Create_refuses_the_sixth_task_on_a_trial_and_stamps_the_times()
    {
        var (factory, app) = await TestSupport.NewDbWithApplicationAsync();
        var service = new CaseTaskService(factory);
        var first = NewTask(app.Id, "first");
        // Five creates fill the trial quota. The first task is kept so its timestamps can be read
        // back.
        for (var i = 0; i < 5; i++)
        {
            await service.CreateCaseTaskAsync(i == 0 ? first : NewTask(app.Id, $"t{i}"), CancellationToken.None);
        }

        // The sixth create fails with the trial message, and so does the overload without a token,
        // so the list still holds five tasks.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateCaseTaskAsync(NewTask(app.Id, "sixth"), CancellationToken.None));

        Assert.Equal(Resource1.MsgTrialLimitReachedCaseTasks, ex.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateCaseTaskAsync(NewTask(app.Id, "older")));
        Assert.Equal(5, (await service.GetCaseTaskListAsync()).Length);
        var stored = await service.GetCaseTaskByIdAsync(first.Id);
        // NewTask leaves both stamps at default, so non-default values show the service set them.
        Assert.NotEqual(default, stored!.CreatedAtUtc);
        Assert.NotEqual(default, stored.UpdatedAtUtc);
    }

    [Fact]
    public async Task A_failed_save_or_a_cancelled_create_is_not_reported_as_a_failed_limit_check()
    {
        var (factory, app) = await TestSupport.NewDbWithApplicationAsync();
        var service = new CaseTaskService(factory);
        // A task whose ApplicationId matches no application fails on save with DbUpdateException
        // rather than being reported as the trial-limit error.
        await Assert.ThrowsAsync<DbUpdateException>(() => service.CreateCaseTaskAsync(NewTask(Guid.NewGuid(), "orphan"), CancellationToken.None));
        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException. The empty list afterwards shows neither failed create left a
        // row.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.CreateCaseTaskAsync(NewTask(app.Id, "late"), new CancellationToken(true)));
        Assert.Empty(await service.GetCaseTaskListAsync());
    }

    [Fact]
    public async Task Update_keeps_the_first_completion_time_and_another_status_clears_it()
    {
        var (factory, app) = await TestSupport.NewDbWithApplicationAsync();
        var service = new CaseTaskService(factory);
        var task = NewTask(app.Id, "t");
        await service.CreateCaseTaskAsync(task, CancellationToken.None);

        // Padded, lowercase ferdig still sets CompletedAtUtc, so the status text is matched
        // despite spaces and case.
        task.Status = " ferdig ";
        await service.UpdateCaseTaskAsync(task, CancellationToken.None);
        var completed = (await service.GetCaseTaskByIdAsync(task.Id))!.CompletedAtUtc;
        // The pause makes any second stamp differ from the first, so the equality below shows the
        // original completion time was kept.
        await Task.Delay(20);
        task.Status = "Ferdig";
        task.TaskName = "renamed";
        await service.UpdateCaseTaskAsync(task, CancellationToken.None);
        var again = await service.GetCaseTaskByIdAsync(task.Id);

        Assert.NotNull(completed);
        Assert.Equal(completed, again!.CompletedAtUtc);
        Assert.Equal("renamed", again.TaskName);
        // Any other status clears the completion time.
        task.Status = "Pågår";
        await service.UpdateCaseTaskAsync(task, CancellationToken.None);
        Assert.Null((await service.GetCaseTaskByIdAsync(task.Id))!.CompletedAtUtc);
    }

    [Fact]
    public async Task Delete_removes_the_task_and_ignores_an_unknown_id()
    {
        var (factory, app) = await TestSupport.NewDbWithApplicationAsync();
        var service = new CaseTaskService(factory);
        var task = NewTask(app.Id, "t");
        await service.CreateCaseTaskAsync(task, CancellationToken.None);

        await service.DeleteCaseTaskAsync(task.Id, CancellationToken.None);
        // Deleting an unknown id completes without throwing.
        await service.DeleteCaseTaskAsync(Guid.NewGuid(), CancellationToken.None);

        Assert.Null(await service.GetCaseTaskByIdAsync(task.Id));
    }

    [Fact]
    public async Task The_older_overloads_return_ids_and_flags_and_keep_the_application_fields()
    {
        var (factory, app) = await TestSupport.NewDbWithApplicationAsync();
        var service = new CaseTaskService(factory);
        var task = NewTask(app.Id, "legacy");
        // Company is set on create and must survive the update below, even though the edited copy
        // carries another value.
        task.Company = "Kept";

        Assert.Equal(task.Id, await service.CreateCaseTaskAsync(task));
        var edited = NewTask(app.Id, "edited", "Ferdig");
        edited.Id = task.Id;
        edited.Company = "Ignored";
        Assert.True(await service.UpdateCaseTaskAsync(edited));
        var stored = await service.GetCaseTaskAsync(task.Id);
        // The update takes the new name but keeps the stored company, and the Ferdig status sets
        // the completion time.
        Assert.Equal(("edited", "Kept"), (stored!.TaskName, stored.Company));
        Assert.NotNull(stored.CompletedAtUtc);
        // The tokenless overloads return false for an unknown id and for a second delete of the
        // same id.
        Assert.False(await service.UpdateCaseTaskAsync(NewTask(app.Id, "none")));
        Assert.True(await service.DeleteCaseTaskAsync(task.Id));
        Assert.False(await service.DeleteCaseTaskAsync(task.Id));
        Assert.Null(await service.GetCaseTaskAsync(task.Id));
    }
}
