using Microsoft.EntityFrameworkCore;

namespace Lordadex.Data
{
    /// <summary>
    /// Applies EF Core migrations, creating the database if it doesn't exist.
    /// </summary>
    public sealed class DatabaseMigrator
    {
        private readonly IDbContextFactory<LordadexContext> _factory;

        public DatabaseMigrator(IDbContextFactory<LordadexContext> factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Opens a short-lived context from the factory and disposes it after migrating, so no
        /// context is held between calls.
        /// </summary>
        public void Migrate()
        {
            using var ctx = _factory.CreateDbContext();
            ctx.Database.Migrate();
        }
    }
}
