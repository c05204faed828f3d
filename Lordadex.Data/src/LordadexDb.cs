using Microsoft.EntityFrameworkCore;
using Lordadex.Logging;
using Microsoft.Extensions.Logging;

namespace Lordadex.Data;

/// <summary>
/// Every failure here is logged with the path passed through RedactPath and then rethrown, so
/// callers still see the original exception.
/// </summary>
public static class LordadexDb
{
    private static readonly ILogger Logger = AppLogger.CreateLogger("LordadexDb");

    public static LordadexContext Create(string dbPath)
    {
        try
        {
            // A bare file name has no directory part, so creation is skipped and the file opens
            // relative to the working directory.
            var directory = Path.GetDirectoryName(dbPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            return new LordadexContext(CreateOptions(dbPath));
        }
        catch (Exception ex)
        {
            // The check avoids redacting the path when error logging is switched off.
            if (Logger.IsEnabled(LogLevel.Error))
            {
                Logger.LogError(ex, "Failed to create database context for path {DbPath}.", LogSanitizer.RedactPath(dbPath));
            }

            throw;
        }
    }

    /// <summary>
    /// Builds a fresh options object on each call, so every context gets its own interceptor
    /// instance.
    /// </summary>
    public static DbContextOptions<LordadexContext> CreateOptions(string dbPath)
    {
        var builder = new DbContextOptionsBuilder<LordadexContext>();
        ConfigureOptions(builder, dbPath);
        return builder.Options;
    }

    /// <summary>
    /// Applies the shared configuration (provider + interceptors + logging
    /// policy) to a builder. Used by BOTH the production factory and the
    /// EF Core design-time factory (LordadexContextFactory) so the
    /// latter can never drift out of sync with the production provider.
    /// </summary>
    public static void ConfigureOptions(DbContextOptionsBuilder builder, string dbPath)
        => builder.UseSqlite($"Data Source={dbPath}")
            .AddInterceptors(new SqlitePragmaInterceptor())
            .EnableSensitiveDataLogging(false);

    /// <summary>
    /// Applies any pending migrations to the database at the given path,
    /// creating the directory, file and schema if absent. Call once at app
    /// startup.
    /// </summary>
    public static void EnsureMigrated(string dbPath)
    {
        try
        {
            // This repeats the directory creation in Create, which is harmless because
            // CreateDirectory succeeds when the directory already exists.
            var directory = Path.GetDirectoryName(dbPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Run the migration on a dedicated context and always dispose it.
            using var db = Create(dbPath);
            // Creates the file and schema when absent and otherwise applies only migrations not
            // yet recorded.
            db.Database.Migrate();
        }
        catch (Exception ex)
        {
            // A failure inside Create is logged there and then again here, so one fault can give
            // two error entries.
            Logger.LogError(ex, "Failed to migrate database at {DbPath}.", LogSanitizer.RedactPath(dbPath));
            throw;
        }
    }
}

/// <inheritdoc />
/// <param name="dbPath">Full path to the SQLite database file.</param>
public sealed class LordadexDbFactory(string dbPath) : ILordadexDbFactory
{
    public LordadexContext Create() => LordadexDb.Create(dbPath);
}

/// <summary>
/// Adapts EF Core's built-in <see cref="IDbContextFactory{T}"/> to
/// the app-owned <see cref="ILordadexDbFactory"/> seam. Use when contexts
/// are registered via <c>AddDbContextFactory</c>.
/// </summary>
/// <param name="factory">The underlying EF Core context factory.</param>
public sealed class PooledLordadexDbFactory(IDbContextFactory<LordadexContext> factory) : ILordadexDbFactory
{
    /// <summary>
    /// Disposing the returned context stays the caller's job, as with the other factory.
    /// </summary>
    public LordadexContext Create() => factory.CreateDbContext();
}
