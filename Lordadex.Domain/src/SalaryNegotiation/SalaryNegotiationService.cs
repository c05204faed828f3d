/*
 * Stores and reads salary negotiation records through Entity Framework: list rows, application
 * pick options, single lookups, and add, update and delete. Every method creates its own context
 * from the factory and disposes it in a finally block, so no context or change tracker is shared
 * between calls. AddAsync runs the license count check before it opens the context used for the
 * insert. Rows and options get their label the same way: company, separator and title when a job
 * posting is present, otherwise a prefix followed by the application id.
 */
using Lordadex.Contracts.application;
using Lordadex.Contracts.salarynegotiation;
using Lordadex.Data;
using Lordadex.Domain.Licensing;
using Lordadex.Logging;
using Lordadex.SharedResources;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Lordadex.Domain.SalaryNegotiation;

/// <summary>
/// EF-backed salary negotiation persistence.
/// </summary>
public sealed class SalaryNegotiationService : BaseService, ISalaryNegotiationService
{
    /// <summary>
    /// One static logger serves all instances. Each call is guarded by IsEnabled, so the message
    /// arguments are not built when that level is off.
    /// </summary>
    private static readonly ILogger Logger = AppLogger.CreateLogger<SalaryNegotiationService>();

    private readonly ILicenseLimitService _licenseLimitService;

    public SalaryNegotiationService(ILordadexDbFactory dbFactory, ILicenseLimitService? licenseLimitService = null)
        : base(dbFactory)
    {
        // When no license service is passed in, a new LicenseLimitService is used instead, so the
        // field is never null.
        _licenseLimitService = licenseLimitService ?? new LicenseLimitService();
    }

    public async Task<IReadOnlyList<SalaryNegotiationRowDto>> GetRowsAsync(CancellationToken ct = default)
    {
        if (Logger.IsEnabled(LogLevel.Debug))
        {
            Logger.LogDebug("Loading salary negotiation rows.");
        }

        var db = DbFactory.Create();
        try
        {
            // The query is read-only, so tracking is off and the result is shaped into DTOs inside
            // the query. Rows come back newest UpdatedAtUtc first. For a posting with Company
            // "Acme" and Title "Dev", the label is "Acme", then the separator, then "Dev". When
            // the application or its posting is null, the label is the prefix plus the application
            // Guid as a string.
            var list = await db.SalaryNegotiations
                .AsNoTracking()
                .Include(x => x.Application).ThenInclude(a => a!.JobPosting)
                .OrderByDescending(x => x.UpdatedAtUtc)
                .Select(x => new SalaryNegotiationRowDto(
                    x.Id,
                    x.ApplicationId,
                    x.Application != null && x.Application.JobPosting != null
                        ? x.Application.JobPosting.Company + Resource1.CompanyTitleSeparator + x.Application.JobPosting.Title
                        : Resource1.ApplicationPrefix + x.ApplicationId.ToString(),
                    x.Company,
                    x.RoleTitle,
                    x.OfferSalaryNok,
                    x.TargetSalaryNok,
                    x.Currency,
                    x.OfferDateUtc,
                    x.AcceptedAtUtc,
                    x.RejectedAtUtc,
                    x.Status,
                    x.UpdatedAtUtc))
                .ToListAsync(ct)
                .ConfigureAwait(false);
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Loaded {Count} salary negotiation rows.", list.Count);
            }

            return list;
        }
        finally
        {
            if (db is not null)
            {
                await db.DisposeAsync();
            }
        }
    }

    public async Task<IReadOnlyList<ApplicationOptionDto>> GetApplicationOptionsAsync(CancellationToken ct = default)
    {
        if (Logger.IsEnabled(LogLevel.Debug))
        {
            Logger.LogDebug("Loading salary negotiation application options.");
        }

        var db = DbFactory.Create();
        try
        {
            // Lists every application, newest first, whether or not it already has a negotiation.
            // The label uses the same fallback rule as GetRowsAsync, so the two lists show
            // matching text.
            var list = await db.Applications
                .AsNoTracking()
                .Include(a => a.JobPosting)
                .OrderByDescending(a => a.UpdatedAtUtc)
                .Select(a => new ApplicationOptionDto(
                    a.Id,
                    a.JobPosting != null
                        ? a.JobPosting.Company + Resource1.CompanyTitleSeparator + a.JobPosting.Title
                        : Resource1.ApplicationPrefix + a.Id.ToString()))
                .ToListAsync(ct)
                .ConfigureAwait(false);
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Loaded {Count} salary negotiation application options.", list.Count);
            }

            return list;
        }
        finally
        {
            if (db is not null)
            {
                await db.DisposeAsync();
            }
        }
    }

    public async Task<Data.Entities.SalaryNegotiation?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        if (Logger.IsEnabled(LogLevel.Trace))
        {
            Logger.LogTrace("Fetching salary negotiation {NegotiationId}.", id);
        }

        var db = DbFactory.Create();
        try
        {
            // Returns null when no row has this id. The context that loaded the entity is disposed
            // before the caller gets it, so changes made to it are not saved unless they are
            // passed to UpdateAsync.
            return await db.SalaryNegotiations.FirstOrDefaultAsync(x => x.Id == id, ct).ConfigureAwait(false);
        }
        finally
        {
            if (db is not null)
            {
                await db.DisposeAsync();
            }
        }
    }

    public async Task AddAsync(Data.Entities.SalaryNegotiation entity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        try
        {
            // The limit is checked before any context is created for the insert, so a call that
            // fails this check writes nothing. The check uses the salary-and-offer module and the
            // trial-limit message for negotiations.
            await LicenseLimitGuard.EnsureCountWithinLimitAsync<Data.Entities.SalaryNegotiation>(
                DbFactory,
                _licenseLimitService,
                Lordadex.Licensing.ModuleId.SalaryAndOfferNegotiation,
                Resource1.MsgTrialLimitReachedSalaryNegotiation,
                ct);

            var db = DbFactory.Create();
            try
            {
                // The entity is inserted as given. Unlike UpdateAsync, this method does not set
                // UpdatedAtUtc or default Currency.
                db.SalaryNegotiations.Add(entity);
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
                if (Logger.IsEnabled(LogLevel.Information))
                {
                    Logger.LogInformation("Added salary negotiation {NegotiationId}.", entity.Id);
                }
            }
            finally
            {
                if (db is not null)
                {
                    await db.DisposeAsync();
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or DbUpdateException)
        {
            throw;
        }
        catch (Exception ex)
        {
            if (Logger.IsEnabled(LogLevel.Error))
            {
                Logger.LogError(ex, "Salary negotiation limit check failed.");
            }

            throw new InvalidOperationException(Resource1.MsgTrialLimitCheckFailed, ex);
        }
    }

    public async Task UpdateAsync(Data.Entities.SalaryNegotiation entity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var db = DbFactory.Create();
        try
        {
            // Loads a tracked copy in this context, so SaveChangesAsync sends only the changed
            // columns. An unknown id returns quietly: the caller gets no exception and no result
            // flag.
            var existing = await db.SalaryNegotiations.FirstOrDefaultAsync(x => x.Id == entity.Id, ct).ConfigureAwait(false);
            if (existing == null)
            {
                if (Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.LogDebug("Salary negotiation {NegotiationId} not found for update.", entity.Id);
                }

                return;
            }

            // Every editable field is copied over, nulls included, so passing a partly filled
            // entity clears the fields it leaves empty.
            existing.ApplicationId = entity.ApplicationId;
            existing.JobPostingId = entity.JobPostingId;
            existing.Company = entity.Company;
            existing.RoleTitle = entity.RoleTitle;
            existing.OfferSalaryNok = entity.OfferSalaryNok;
            existing.TargetSalaryNok = entity.TargetSalaryNok;
            // A null, empty or whitespace currency becomes "NOK". Any other value is trimmed, so "
            // EUR " is stored as "EUR".
            existing.Currency = string.IsNullOrWhiteSpace(entity.Currency) ? "NOK" : entity.Currency.Trim();
            existing.OfferDateUtc = entity.OfferDateUtc;
            existing.AcceptedAtUtc = entity.AcceptedAtUtc;
            existing.RejectedAtUtc = entity.RejectedAtUtc;
            existing.Status = entity.Status;
            existing.Benefits = entity.Benefits;
            existing.Notes = entity.Notes;
            // The timestamp comes from the server clock in UTC and ignores the caller's value. It
            // decides the ordering in GetRowsAsync, so an updated row moves to the top.
            existing.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Updated salary negotiation {NegotiationId}.", entity.Id);
            }
        }
        finally
        {
            if (db is not null)
            {
                await db.DisposeAsync();
            }
        }
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var db = DbFactory.Create();
        try
        {
            // Like UpdateAsync, this method treats a missing id as a no-op that is logged only at
            // debug level, not as an error.
            var entity = await db.SalaryNegotiations.FirstOrDefaultAsync(x => x.Id == id, ct).ConfigureAwait(false);
            if (entity == null)
            {
                if (Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.LogDebug("Salary negotiation {NegotiationId} not found for delete.", id);
                }

                return;
            }

            // Removing the tracked entity and then saving issues the delete in this same context.
            db.SalaryNegotiations.Remove(entity);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Deleted salary negotiation {NegotiationId}.", id);
            }
        }
        finally
        {
            if (db is not null)
            {
                await db.DisposeAsync();
            }
        }
    }
}
