using Lordadex.Data;
using Lordadex.Licensing;
using Microsoft.EntityFrameworkCore;

namespace Lordadex.Domain.Licensing;

/// <summary>
/// Checks a module's limit against what the database holds before a row is added.
/// </summary>
public static class LicenseLimitGuard
{
    /// <summary>
    /// Throws an <see cref="InvalidOperationException"/> with <paramref name="limitReachedMessage"/>
    /// when one more <typeparamref name="TEntity"/> row would pass the module's item limit.
    /// </summary>
    public static async Task EnsureCountWithinLimitAsync<TEntity>(
        ILordadexDbFactory dbFactory,
        ILicenseLimitService limits,
        ModuleId module,
        string limitReachedMessage,
        CancellationToken ct = default)
        where TEntity : class
    {
        var limit = limits.GetLimit(module);
        await using var db = dbFactory.Create();
        var count = await db.Set<TEntity>().CountAsync(ct).ConfigureAwait(false);
        if (count >= limit.MaxItems)
        {
            throw new InvalidOperationException(limitReachedMessage);
        }
    }

    /// <summary>
    /// Throws with <paramref name="limitReachedMessage"/> when one more document would pass the item
    /// limit, and with <paramref name="storageExceededMessage"/> when the stored bytes plus
    /// <paramref name="newDocumentBytes"/> would pass the byte limit.
    /// </summary>
    public static async Task EnsureDocumentImportWithinLimitAsync(
        ILordadexDbFactory dbFactory,
        ILicenseLimitService limits,
        long newDocumentBytes,
        string limitReachedMessage,
        string storageExceededMessage,
        CancellationToken ct = default)
    {
        var limit = limits.GetLimit(ModuleId.Documents);
        await using var db = dbFactory.Create();
        var count = await db.Documents.CountAsync(ct).ConfigureAwait(false);
        if (count >= limit.MaxItems)
        {
            throw new InvalidOperationException(limitReachedMessage);
        }

        if (limit.MaxBytes is { } maxBytes)
        {
            var storedBytes = await db.Documents.SumAsync(d => d.SizeBytes, ct).ConfigureAwait(false);
            if (storedBytes + newDocumentBytes > maxBytes)
            {
                throw new InvalidOperationException(storageExceededMessage);
            }
        }
    }
}
