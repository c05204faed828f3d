/*
 * Creates, validates and restores backup archives. Each call works on an archive path and returns
 * backup info or a restore result. Create and restore also take a scope and the running app
 * version.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lordadex.Domain.Backup
{
    /// <summary>
    /// Öppen teckning av Lordadex-backup (.karemobackup).
    /// </summary>
    public interface ILordadexBackupService
    {
        Task<LordadexBackupInfo> CreateAsync(
            LordadexBackupScope scope,
            string destinationPath,
            string appVersion,
            CancellationToken ct = default);

        Task<LordadexBackupInfo> ValidateAsync(
            string archivePath,
            CancellationToken ct = default);

        Task<LordadexRestoreResult> RestoreAsync(
            LordadexBackupScope scope,
            string archivePath,
            string appVersion,
            CancellationToken ct = default);
    }
}
