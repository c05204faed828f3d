/*
 * Shared helpers for the tests. A module initializer points all logging at one temporary file
 * before any test code runs. Each database helper creates its own GUID-named temporary folder so
 * no two tests share a database. NewDbWithApplicationAsync migrates a fresh database, then stores
 * one application with its posting through a new factory.
 */
using System.Runtime.CompilerServices;
using Lordadex.Data;
using Lordadex.Data.Entities;
using Lordadex.Logging;

namespace Lordadex.Tests;

internal static class TestSupport
{
    /// <summary>Log file that every test's logging goes to; AppLogger keeps the first initialization.</summary>
    public static readonly string LogFile = Path.Combine(NewFolder(), "test.log");

    /// <summary>
    /// Module initializers run when the assembly loads, so this call happens before any test's own
    /// Initialize call. Because of that, its path is the one the logger keeps.
    /// </summary>
    [ModuleInitializer]
    internal static void InitializeLogging() => AppLogger.Initialize("LordadexTests", "Tests", logFilePath: LogFile);

    public static string NewFolder()
    {
        // The "N" format gives 32 hex digits with no dashes, so every call gets a distinct folder.
        var dir = Path.Combine(Path.GetTempPath(), "lordadex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string NewDbPath() => Path.Combine(NewFolder(), "test.db");

    /// <summary>A migrated database with one posting and one application to it.</summary>
    public static async Task<(LordadexDbFactory Factory, Application Application)> NewDbWithApplicationAsync(
        string? company = "Acme", string? title = "Dev", DateTime? updatedAtUtc = null)
    {
        var path = NewDbPath();
        // The schema must be migrated before the factory hands out contexts, or the insert below
        // would find no tables.
        LordadexDb.EnsureMigrated(path);
        var factory = new LordadexDbFactory(path);
        var application = await AddApplicationAsync(factory, company, title, updatedAtUtc);
        return (factory, application);
    }

    public static async Task<Application> AddApplicationAsync(LordadexDbFactory factory, string? company, string? title, DateTime? updatedAtUtc = null)
    {
        // One timestamp covers all creation fields. Only the application's update time can be
        // overridden by the caller.
        var now = DateTime.UtcNow;
        var application = new Application
        {
            Id = Guid.NewGuid(),
            JobPosting = new JobPosting { Id = Guid.NewGuid(), Company = company, Title = title, CreatedAtUtc = now, UpdatedAtUtc = now },
            CreatedAtUtc = now,
            UpdatedAtUtc = updatedAtUtc ?? now
        };
        // The context is disposed after saving. The returned entity still carries the generated
        // Ids for later lookups.
        await using var db = factory.Create();
        db.Applications.Add(application);
        await db.SaveChangesAsync();
        return application;
    }
}
