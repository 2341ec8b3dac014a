/*
 * Checks that the base logger configuration writes each event to standard output and to a rolling
 * compact JSON file, by capturing Console.Out and then reading the file back from a unique temp
 * folder.
 */
using Serilog;
using Singular.Core.Logging;

namespace Singular.Tests;

public class LoggingTests
{
    [Fact]
    public void Base_writes_the_console_and_a_daily_compact_json_file()
    {
        var dir = Path.Combine(Path.GetTempPath(), "singular-tests", Guid.NewGuid().ToString("N"));
        var console = new StringWriter();
        var previous = Console.Out;
        // Output is redirected before the logger is created, so the console sink writes into the
        // captured StringWriter; the finally block puts the real writer back even if logging
        // throws.
        Console.SetOut(console);
        try
        {
            // Disposing the logger flushes and closes the file sink before the file is read below.
            using (var logger = SingularLogging.Base("tests", Path.Combine(dir, "app-.json")).CreateLogger())
            {
                logger.Information("Hello {Who}", "world");
            }
        }
        finally
        {
            Console.SetOut(previous);
        }

        Assert.Contains("tests/", console.ToString());
        Assert.Contains("Hello world", console.ToString());
        var file = Assert.Single(Directory.GetFiles(dir));
        // The rolling sink puts the local date, formatted yyyyMMdd, after "app-" in the file name.
        Assert.Equal($"app-{DateTime.Now:yyyyMMdd}.json", Path.GetFileName(file));
        var line = File.ReadAllLines(file).Single();
        // Compact JSON keeps the message template under @mt and each property as its own field,
        // including app, which comes from the first argument of Base.
        Assert.Contains("\"@mt\":\"Hello {Who}\"", line);
        Assert.Contains("\"Who\":\"world\"", line);
        Assert.Contains("\"app\":\"tests\"", line);
    }
}
