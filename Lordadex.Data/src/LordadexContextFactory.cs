using Microsoft.EntityFrameworkCore.Design;

namespace Lordadex.Data;

/// <summary>
/// Factory used by EF Core design-time tools ("dotnet ef migrations") to
/// create a <see cref="LordadexContext"/> WITHOUT going through the normal
/// AddDbContext dependency-injection pipeline.
/// </summary>
/// <remarks>
/// Why a factory for design-time: the tools need a context with no
/// application services to construct (there is no host). The options come
/// from the same shared configuration as the production context (SQLite),
/// so the generated migrations agree.
/// </remarks>
public sealed class LordadexContextFactory : IDesignTimeDbContextFactory<LordadexContext>
{
    /// <summary>
    /// The args from the design-time tools are ignored, so migrations are always generated against
    /// the default database path.
    /// </summary>
    public LordadexContext CreateDbContext(string[] args)
    {
        var dbPath = DbPath.GetDefault();
        var builder = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<LordadexContext>();
        // Goes through the shared configuration so the design-time provider and interceptors match
        // production.
        LordadexDb.ConfigureOptions(builder, dbPath);
        return new LordadexContext(builder.Options);
    }
}
