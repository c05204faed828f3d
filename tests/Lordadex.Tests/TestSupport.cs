using System.Runtime.CompilerServices;
using Lordadex.Logging;

namespace Lordadex.Tests;

internal static class TestSupport
{
    /// <summary>Log file that every test's logging goes to; AppLogger keeps the first initialization.</summary>
    public static readonly string LogFile = Path.Combine(NewFolder(), "test.log");

    [ModuleInitializer]
    internal static void InitializeLogging() => AppLogger.Initialize("LordadexTests", "Tests", logFilePath: LogFile);

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lordadex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string NewDbPath() => Path.Combine(NewFolder(), "test.db");
}
