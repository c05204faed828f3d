/*
 * Tests the record services for interview logs, salary negotiations, networking contacts with
 * their meetings, and notes. Each test seeds a fresh database through TestSupport and drives one
 * service through add, list, update and delete. Along the way it checks ordering, display strings
 * and how blank or missing values are normalised. The salary and networking tests also check the
 * item limit and the errors raised for unknown references, duplicate ids and cancelled tokens. The
 * contact deletion test checks what happens to meetings and referrals that point at the deleted
 * contact.
 */
using Lordadex.Data.Entities;
using Lordadex.Domain.Interviewlog;
using Lordadex.Domain.NetworkContact;
using Lordadex.Domain.Notes;
using Lordadex.Domain.SalaryNegotiation;
using Lordadex.SharedResources;
using Microsoft.EntityFrameworkCore;

namespace Lordadex.Tests.Domain;

/// <summary>Interview logs, salary negotiations, networking contacts and meetings, and notes.</summary>
public class RecordServiceTests
{
    [Fact]
    public async Task Interview_logs_are_added_listed_with_their_application_updated_and_deleted()
    {
        var (factory, app) = await TestSupport.NewDbWithApplicationAsync("Acme", "Dev");
        var service = new InterviewLogService(factory);
        var now = DateTime.UtcNow;
        // Three logs: one dated three days back, one with no date and one dated now, added in a
        // mixed order.
        var older = new InterviewLog { Id = Guid.NewGuid(), ApplicationId = app.Id, DateUtc = now.AddDays(-3), InterviewType = "HR" };
        var undated = new InterviewLog { Id = Guid.NewGuid(), ApplicationId = app.Id, DateUtc = null };
        var newer = new InterviewLog { Id = Guid.NewGuid(), ApplicationId = app.Id, DateUtc = now, InterviewType = "Case" };
        foreach (var log in new[] { older, undated, newer })
        {
            await service.AddAsync(log);
        }

        var rows = await service.GetRowsAsync();
        // Dated logs come newest first, and the undated log sorts last.
        Assert.Equal([newer.Id, older.Id, undated.Id], rows.Select(r => r.Id));
        Assert.All(rows, r => Assert.Equal("Acme – Dev", r.ApplicationDisplay));
        Assert.Equal(app.Id, Assert.Single(await service.GetApplicationOptionsAsync()).Id);

        // A null interview type is stored as an empty string, as the check two lines down shows.
        older.InterviewType = null!;
        older.Outcome = "Videre";
        await service.UpdateAsync(older);
        var stored = await service.GetByIdAsync(older.Id);
        Assert.Equal((string.Empty, "Videre"), (stored!.InterviewType, stored.Outcome));
        // UpdateAsync stamps UpdatedAtUtc, so it is no longer the default value.
        Assert.NotEqual(default, stored.UpdatedAtUtc);

        await service.DeleteAsync(older.Id);
        // Deleting an id that is already gone does not throw.
        await service.DeleteAsync(older.Id);
        Assert.Null(await service.GetByIdAsync(older.Id));
        Assert.Equal(2, (await service.GetRowsAsync()).Count);
    }

    [Fact]
    public async Task Salary_negotiations_are_added_up_to_the_trial_limit_listed_updated_and_deleted()
    {
        var (factory, app) = await TestSupport.NewDbWithApplicationAsync("Acme", "Dev");
        var service = new SalaryNegotiationService(factory);
        var first = new SalaryNegotiation { Id = Guid.NewGuid(), ApplicationId = app.Id, OfferSalaryNok = "700000" };
        await service.AddAsync(first);
        // An application id that is not in the database makes the save fail with
        // DbUpdateException.
        await Assert.ThrowsAsync<DbUpdateException>(() => service.AddAsync(new SalaryNegotiation { Id = Guid.NewGuid(), ApplicationId = Guid.NewGuid() }));
        // An already-cancelled token surfaces as OperationCanceledException or a subtype, such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.AddAsync(new SalaryNegotiation { Id = Guid.NewGuid(), ApplicationId = app.Id }, new CancellationToken(true)));
        // The two failed adds stored nothing. The first negotiation plus these four makes five, so
        // the sixth add hits the limit.
        for (var i = 0; i < 4; i++)
        {
            await service.AddAsync(new SalaryNegotiation { Id = Guid.NewGuid(), ApplicationId = app.Id });
        }

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddAsync(new SalaryNegotiation { Id = Guid.NewGuid(), ApplicationId = app.Id }));
        // The limit error carries the shared resource message, so UI code can show it directly.
        Assert.Equal(Resource1.MsgTrialLimitReachedSalaryNegotiation, ex.Message);

        var rows = await service.GetRowsAsync();
        Assert.Equal(5, rows.Count);
        Assert.All(rows, r => Assert.Equal("Acme - Dev", r.ApplicationDisplay));
        Assert.Equal("Acme - Dev", Assert.Single(await service.GetApplicationOptionsAsync()).Display);

        // Currency is trimmed before storing ("EUR"). A whitespace-only currency becomes "NOK"
        // instead. Fields not touched, like the offer, stay as they were.
        first.Currency = " EUR ";
        first.Status = "Akseptert";
        await service.UpdateAsync(first);
        var stored = await service.GetByIdAsync(first.Id);
        Assert.Equal(("EUR", "Akseptert", "700000"), (stored!.Currency, stored.Status, stored.OfferSalaryNok));
        first.Currency = " ";
        await service.UpdateAsync(first);
        Assert.Equal("NOK", (await service.GetByIdAsync(first.Id))!.Currency);
        // The negotiation just updated is listed first.
        Assert.Equal(first.Id, (await service.GetRowsAsync())[0].Id);

        await service.DeleteAsync(first.Id);
        Assert.Null(await service.GetByIdAsync(first.Id));
    }

    [Fact]
    public async Task Networking_contacts_and_their_meetings()
    {
        var (factory, _) = await TestSupport.NewDbWithApplicationAsync();
        var service = new NetworkingContactService(factory);
        var contact = new NetworkingContact { Id = Guid.NewGuid(), ContactName = "Kari", Company = "Acme", Role = "HR" };
        await service.AddAsync(contact);
        // Adding the same contact id a second time fails with DbUpdateException.
        await Assert.ThrowsAsync<DbUpdateException>(() => service.AddAsync(contact));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.AddAsync(new NetworkingContact { Id = Guid.NewGuid() }, new CancellationToken(true)));
        // Adds 29 contacts after the first, for 30 in total, so the next add hits the limit.
        for (var i = 1; i < 30; i++)
        {
            await service.AddAsync(new NetworkingContact { Id = Guid.NewGuid(), ContactName = $"c{i}" });
        }

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddAsync(new NetworkingContact { Id = Guid.NewGuid() }));
        Assert.Equal(Resource1.MsgTrialLimitReachedNetworkingContact, ex.Message);

        contact.Role = "Leder";
        await service.UpdateAsync(contact);
        Assert.Equal("Leder", (await service.GetByIdAsync(contact.Id))!.Role);

        // A meeting for an unknown contact fails with InvalidOperationException, not a database
        // exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddMeetingAsync(new NetworkingMeeting { Id = Guid.NewGuid(), ContactId = Guid.NewGuid() }));
        var held = DateTime.UtcNow.AddDays(-1);
        var meeting = new NetworkingMeeting { Id = Guid.NewGuid(), ContactId = contact.Id, HeldAtUtc = held, Channel = "Kaffe" };
        await service.AddMeetingAsync(meeting);
        meeting.Notes = "Tips om stilling";
        await service.UpdateMeetingAsync(meeting);
        Assert.Equal("Tips om stilling", (await service.GetMeetingByIdAsync(meeting.Id))!.Notes);

        // The overview reads the contact's current fields, so Role shows the updated "Leder", not
        // "HR".
        var overview = Assert.Single(await service.GetHeldMeetingsOverviewAsync());
        Assert.Equal((meeting.Id, "Kari", "Acme", "Leder", "Kaffe"), (overview.MeetingId, overview.ContactName, overview.Company, overview.Role, overview.Channel));
        Assert.Single(await service.GetMeetingsAsync(contact.Id));

        await service.DeleteMeetingAsync(meeting.Id);
        Assert.Empty(await service.GetMeetingsAsync(contact.Id));
        await service.DeleteAsync(contact.Id);
        Assert.Null(await service.GetByIdAsync(contact.Id));
        // 30 contacts minus the one just deleted.
        Assert.Equal(29, (await service.GetAllAsync()).Count);
    }

    [Fact]
    public async Task Deleting_a_contact_takes_its_meetings_and_clears_referrals_to_it()
    {
        var (factory, _) = await TestSupport.NewDbWithApplicationAsync();
        var service = new NetworkingContactService(factory);
        var referrer = new NetworkingContact { Id = Guid.NewGuid(), ContactName = "Ola" };
        await service.AddAsync(referrer);
        // Per points back at Ola through ReferredBy.
        var referred = new NetworkingContact { Id = Guid.NewGuid(), ContactName = "Per", ReferredBy = referrer.Id };
        await service.AddAsync(referred);
        await service.AddMeetingAsync(new NetworkingMeeting { Id = Guid.NewGuid(), ContactId = referrer.Id });

        // Deleting the referrer removes its meeting and clears Per's ReferredBy; Per himself is
        // kept.
        await service.DeleteAsync(referrer.Id);

        Assert.Empty(await service.GetHeldMeetingsOverviewAsync());
        Assert.Null((await service.GetByIdAsync(referred.Id))!.ReferredBy);
    }

    [Fact]
    public async Task Notes_attach_to_a_company_a_contact_or_an_activity()
    {
        var (factory, _) = await TestSupport.NewDbWithApplicationAsync();
        var company = new Company { Id = Guid.NewGuid(), Name = "Acme" };
        var contact = new Contact { Id = Guid.NewGuid(), FullName = "Kari" };
        var activity = new CrmActivity { Id = Guid.NewGuid(), Subject = "Møte" };
        // Targets are saved directly so that notes have something to attach to.
        await using (var db = factory.Create())
        {
            db.AddRange(company, contact, activity);
            await db.SaveChangesAsync();
        }

        var service = new NoteService(factory);
        var now = DateTime.UtcNow;
        var older = new Note { Id = Guid.NewGuid(), Title = "Første", Content = "a", CreatedAtUtc = now.AddHours(-1), UpdatedAtUtc = now.AddHours(-1) };
        var newer = new Note { Id = Guid.NewGuid(), Title = "Andre", Content = "b", CreatedAtUtc = now, UpdatedAtUtc = now };
        // Two company notes an hour apart, so the newest-first order is known.
        await service.AddForTargetAsync(older, NoteTargetType.Company, company.Id);
        await service.AddForTargetAsync(newer, NoteTargetType.Company, company.Id);
        await service.AddForTargetAsync(new Note { Id = Guid.NewGuid(), Content = "c" }, NoteTargetType.Contact, contact.Id);
        await service.AddForTargetAsync(new Note { Id = Guid.NewGuid(), Content = "d" }, NoteTargetType.Activity, activity.Id);

        // Newest first: "b" before "a".
        Assert.Equal(["b", "a"], (await service.GetForTargetAsync(NoteTargetType.Company, company.Id)).Select(n => n.Content));
        Assert.Equal("c", Assert.Single(await service.GetForTargetAsync(NoteTargetType.Contact, contact.Id)).Content);
        Assert.Equal("d", Assert.Single(await service.GetForTargetAsync(NoteTargetType.Activity, activity.Id)).Content);
        // A NoteTargetType value outside the defined ones throws ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.GetForTargetAsync((NoteTargetType)9, company.Id));

        older.Content = "a2";
        older.IsPrivate = true;
        await service.UpdateAsync(older);
        var list = await service.GetForTargetAsync(NoteTargetType.Company, company.Id);
        // After the edit, the updated note comes first, ahead of "b".
        Assert.Equal(("a2", true), (list[0].Content, list[0].IsPrivate));

        await service.DeleteAsync(older.Id);
        Assert.Null(await service.GetByIdAsync(older.Id));
        // Deleting one company note leaves the other untouched.
        Assert.Equal("b", Assert.Single(await service.GetForTargetAsync(NoteTargetType.Company, company.Id)).Content);
    }
}
