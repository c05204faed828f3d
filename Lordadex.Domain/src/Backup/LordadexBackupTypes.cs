namespace Lordadex.Domain.Backup;

// Types that only the signatures of ILordadexBackupService name.

public sealed record LordadexBackupScope;

public sealed record LordadexBackupInfo;

public sealed record LordadexRestoreResult;
