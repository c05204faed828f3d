/*
 * Stores and reads networking contacts and the meetings held with them, using a short-lived
 * database context that the shared factory creates for each call. Reads use no tracking and return
 * lists with the newest items first. Updates load the stored row, copy the editable fields onto it
 * and stamp UpdatedAtUtc, and updates or deletes of unknown ids simply return. Adding a contact
 * first runs a license count check for the Networking module, while adding a meeting only requires
 * its contact to exist. Nothing is cached between calls, so callers may invoke the methods in any
 * order.
 */
using Lordadex.Data;
using Lordadex.Data.Entities;
using Lordadex.Domain.Licensing;
using Lordadex.Licensing;
using Lordadex.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lordadex.SharedResources;

namespace Lordadex.Domain.NetworkContact;

/// <summary>
/// Networking contact service implementation.
/// </summary>
public sealed class NetworkingContactService : BaseService, INetworkingContactService
{
    /// <summary>
    /// Shared by every instance. Each log call below is guarded by IsEnabled, so the message
    /// arguments are not formatted when that level is off.
    /// </summary>
    private static readonly ILogger Logger = AppLogger.CreateLogger<NetworkingContactService>();
    private readonly ILicenseLimitService _licenseLimitService;

    public NetworkingContactService(ILordadexDbFactory dbFactory, ILicenseLimitService? licenseLimitService = null)
        : base(dbFactory)
    {
        // When no service is supplied, a new LicenseLimitService is built here, so the limit check
        // in AddAsync always has a service to call.
        _licenseLimitService = licenseLimitService ?? new LicenseLimitService();
    }

    public async Task<IReadOnlyList<NetworkingContact>> GetAllAsync(CancellationToken ct = default)
    {
        if (Logger.IsEnabled(LogLevel.Debug))
        {
            Logger.LogDebug("Loading networking contacts.");
        }

        await using var db = DbFactory.Create();
        // Contacts with the latest NextContactUtc come first, and ties fall back to the most
        // recently updated row.
        var items = await db.NetworkingContacts
            .AsNoTracking()
            .OrderByDescending(x => x.NextContactUtc)
            .ThenByDescending(x => x.UpdatedAtUtc)
            .ToListAsync(ct);

        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation("Loaded {Count} networking contacts.", items.Count);
        }

        return items;
    }

    public async Task<IReadOnlyList<NetworkingMeetingOverview>> GetHeldMeetingsOverviewAsync(CancellationToken ct = default)
    {
        if (Logger.IsEnabled(LogLevel.Debug))
        {
            Logger.LogDebug("Loading held networking meetings overview.");
        }

        await using var db = DbFactory.Create();
        // Each row joins a meeting to its owning contact. Meetings without a contact are filtered
        // out, which lets the projection dereference Contact with the null-forgiving operator.
        // Results run from the most recently held meeting backwards.
        var items = await db.NetworkingMeetings
            .AsNoTracking()
            .Include(x => x.Contact)
            .Where(x => x.Contact != null)
            .OrderByDescending(x => x.HeldAtUtc)
            .ThenByDescending(x => x.UpdatedAtUtc)
            .Select(x => new NetworkingMeetingOverview
            {
                MeetingId = x.Id,
                ContactId = x.ContactId,
                ContactName = x.Contact!.ContactName,
                Company = x.Contact.Company,
                Role = x.Contact.Role,
                Channel = x.Channel,
                HeldAtUtc = x.HeldAtUtc,
                Notes = x.Notes
            })
            .ToListAsync(ct);

        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation("Loaded {Count} held networking meetings.", items.Count);
        }

        return items;
    }

    public async Task<IReadOnlyList<NetworkingMeeting>> GetMeetingsAsync(Guid contactId, CancellationToken ct = default)
    {
        await using var db = DbFactory.Create();
        return await db.NetworkingMeetings
            .AsNoTracking()
            .Where(x => x.ContactId == contactId)
            .OrderByDescending(x => x.HeldAtUtc)
            .ThenByDescending(x => x.UpdatedAtUtc)
            .ToListAsync(ct);
    }

    public async Task<NetworkingMeeting?> GetMeetingByIdAsync(Guid meetingId, CancellationToken ct = default)
    {
        await using var db = DbFactory.Create();
        // The returned entity comes from a context that is disposed on return, so changes made to
        // it are not saved by themselves; pass it to UpdateMeetingAsync to persist them.
        return await db.NetworkingMeetings.FirstOrDefaultAsync(x => x.Id == meetingId, ct);
    }

    public async Task AddMeetingAsync(NetworkingMeeting entity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await using var db = DbFactory.Create();
        // The contact is looked up in the same context before the insert, so a meeting naming an
        // unknown contact raises InvalidOperationException and nothing is written.
        var contactExists = await db.NetworkingContacts.AnyAsync(x => x.Id == entity.ContactId, ct);
        if (!contactExists)
        {
            throw new InvalidOperationException(Resource1.MsgTrialLimitCheckFailed);
        }

        db.NetworkingMeetings.Add(entity);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateMeetingAsync(NetworkingMeeting entity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await using var db = DbFactory.Create();
        // A missing meeting is a silent no-op. Otherwise ContactId, HeldAtUtc, Channel and Notes
        // are copied from the caller's object onto the tracked row, and only those fields plus the
        // timestamp change.
        var existing = await db.NetworkingMeetings.FirstOrDefaultAsync(x => x.Id == entity.Id, ct);
        if (existing is null)
        {
            return;
        }

        existing.ContactId = entity.ContactId;
        existing.HeldAtUtc = entity.HeldAtUtc;
        existing.Channel = entity.Channel;
        existing.Notes = entity.Notes;
        existing.UpdatedAtUtc = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteMeetingAsync(Guid meetingId, CancellationToken ct = default)
    {
        await using var db = DbFactory.Create();
        // Deleting an id that is not stored returns without error, so a repeated delete of the
        // same meeting does nothing.
        var existing = await db.NetworkingMeetings.FirstOrDefaultAsync(x => x.Id == meetingId, ct);
        if (existing is null)
        {
            return;
        }

        db.NetworkingMeetings.Remove(existing);
        await db.SaveChangesAsync(ct);
    }

    public async Task<NetworkingContact?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        if (Logger.IsEnabled(LogLevel.Trace))
        {
            Logger.LogTrace("Fetching networking contact {ContactId}.", id);
        }

        await using var db = DbFactory.Create();
        return await db.NetworkingContacts.FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task AddAsync(NetworkingContact entity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        try
        {
            // The count check runs before the context for the new contact is opened, so whatever
            // the guard throws stops the insert.
            await LicenseLimitGuard.EnsureCountWithinLimitAsync<NetworkingContact>(
                DbFactory,
                _licenseLimitService,
                ModuleId.Networking,
                Resource1.MsgTrialLimitReachedNetworkingContact,
                ct);
            await using var db = DbFactory.Create();
            db.NetworkingContacts.Add(entity);
            await db.SaveChangesAsync(ct);
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Added networking contact {ContactId}.", entity.Id);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or DbUpdateException)
        {
            // InvalidOperationException, cancellation and DbUpdateException are rethrown
            // unchanged, keeping their original stack traces.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, from the limit check or the save, is logged and wrapped in
            // InvalidOperationException with the original as the inner exception, so callers can
            // catch it as the same type used for limit problems.
            if (Logger.IsEnabled(LogLevel.Error))
            {
                Logger.LogError(ex, "Networking contact limit check failed.");
            }
            throw new InvalidOperationException(Resource1.MsgTrialLimitCheckFailed, ex);
        }
    }

    public async Task UpdateAsync(NetworkingContact entity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await using var db = DbFactory.Create();
        // Unknown ids are logged at Debug and ignored. For a found row, nine editable fields from
        // ContactName through ReferredBy are overwritten, plus UpdatedAtUtc, while the stored Id
        // stays as it is.
        var existing = await db.NetworkingContacts.FirstOrDefaultAsync(x => x.Id == entity.Id, ct);
        if (existing is null)
        {
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Networking contact {ContactId} not found for update.", entity.Id);
            }
            return;
        }

        existing.ContactName = entity.ContactName;
        existing.Company = entity.Company;
        existing.Role = entity.Role;
        existing.Channel = entity.Channel;
        existing.LastContactUtc = entity.LastContactUtc;
        existing.NextContactUtc = entity.NextContactUtc;
        existing.Notes = entity.Notes;
        existing.ReferredTo = entity.ReferredTo;
        existing.ReferredBy = entity.ReferredBy;
        existing.UpdatedAtUtc = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);
        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation("Updated networking contact {ContactId}.", entity.Id);
        }
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = DbFactory.Create();
        // Missing ids are logged at Debug and ignored, matching the behaviour of
        // DeleteMeetingAsync.
        var existing = await db.NetworkingContacts.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (existing is null)
        {
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Networking contact {ContactId} not found for delete.", id);
            }
            return;
        }

        db.NetworkingContacts.Remove(existing);
        await db.SaveChangesAsync(ct);
        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation("Deleted networking contact {ContactId}.", id);
        }
    }
}
