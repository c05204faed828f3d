/*
 * Exercises the logging setup, the log sanitizer and resource text lookup. Every test in the
 * assembly writes to one shared log file that is set up once before any test runs. Log checks
 * therefore filter that file by a fresh marker rather than reading it whole. Other checks compare
 * returned strings directly.
 */
using Lordadex.Logging;
using Lordadex.SharedResources;
using Microsoft.Extensions.Logging;

namespace Lordadex.Tests;

public class LoggingAndResourceTests
{
    [Fact]
    public void Logger_lines_land_in_the_initialized_file_and_exceptions_only_as_their_type()
    {
        // The module initializer has already set the log path, so this second call's path is
        // dropped and the logger keeps the shared file.
        AppLogger.Initialize(logFilePath: Path.Combine(TestSupport.NewFolder(), "ignored.log"));
        Assert.Equal(TestSupport.LogFile, AppLogger.LogFilePath);
        var marker = Guid.NewGuid().ToString("N");

        var logger = AppLogger.CreateLogger<LoggingAndResourceTests>();
        logger.LogInformation("hello {Marker}", marker);
        AppLogger.CreateLogger("Named").LogError(new InvalidOperationException("secret " + marker), "failed {Marker}", marker);

        // Other tests write to the same file, so only lines carrying this test's marker are
        // counted.
        var lines = File.ReadAllLines(TestSupport.LogFile).Where(l => l.Contains(marker)).ToList();
        Assert.Equal(2, lines.Count);
        Assert.Contains($"[Information] {typeof(LoggingAndResourceTests).FullName}: hello {marker}", lines[0]);
        Assert.EndsWith("ExceptionType=System.InvalidOperationException", lines[1]);
        // The exception message never reaches the log. Only the exception type is appended after
        // the formatted message.
        Assert.DoesNotContain("secret", lines[1]);
    }

    [Fact]
    public void AppendBootstrapLogLine_creates_the_folder_and_writes_a_bootstrap_line()
    {
        var path = Path.Combine(TestSupport.NewFolder(), "nested", "startup.log");
        AppLogger.AppendBootstrapLogLine(path, "starting", new IOException("C:\\secret"));

        var line = Assert.Single(File.ReadAllLines(path));
        // The line is a single timestamp-like token, then the Bootstrap tag, the message, and the
        // exception type. The exception's text is left out.
        Assert.Matches(@"^\S+ \[Bootstrap\] starting ExceptionType=System.IO.IOException$", line);
        // A blank path is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => AppLogger.AppendBootstrapLogLine(" ", "x"));
        Assert.EndsWith(Path.Combine("Acme", "App", "lordadex-startup.log"), AppLogger.ResolveStartupLogPath("Acme", "App"));
    }

    [Fact]
    public void LogSanitizer_keeps_only_what_is_safe()
    {
        // Only the file name of a path is kept. A blank path becomes a placeholder.
        Assert.Equal("data.db", LogSanitizer.RedactPath("/home/kari/data.db"));
        Assert.Equal("[path]", LogSanitizer.RedactPath(" "));
        Assert.Equal("[redacted]", LogSanitizer.RedactFreeText("Kari Nordmann"));
        Assert.Equal(string.Empty, LogSanitizer.RedactFreeText(null));
        // User info, path, query and fragment are stripped, leaving scheme, host and any explicit
        // port.
        Assert.Equal("https://example.com:8443", LogSanitizer.RedactUri("https://user:pw@example.com:8443/a/b?q=1#f"));
        Assert.Equal("http://example.com", LogSanitizer.RedactUri(new Uri("http://example.com/x")));
        // File URIs keep only their scheme. Text that does not parse as a URI gives a placeholder.
        Assert.Equal("file:[redacted]", LogSanitizer.RedactUri("file:///home/kari/cv.pdf"));
        Assert.Equal("[uri]", LogSanitizer.RedactUri("not a uri"));
        Assert.Equal("[exception]", LogSanitizer.RedactException(null));
    }

    [Fact]
    public void ResourceText_gives_the_resource_else_the_key_or_the_fallback()
    {
        Assert.Equal("Stillingsannonse", ResourceText.T("StageJobPosting"));
        // T falls back to the key itself, while L returns the caller's fallback.
        Assert.Equal("NoSuchKey", ResourceText.T("NoSuchKey"));
        Assert.Equal("fallback", ResourceText.L("NoSuchKey", "fallback"));
        Assert.Equal(Lordadex.Shared.Texts.CompanyName, Resource1.Companyname);
        Assert.Equal(Lordadex.Shared.Texts.Pågår, Resource1.DefaultStatusPågår);
    }
}
