/*
 * Runs ClaudeCliSession against a shell script written as the CLI executable. One test checks that
 * an exit during StartAsync is reported with the exit code and the stderr text. The other checks
 * that cancelling the token passed to StartAsync does not stop later turns.
 */
using Singular.Agents.Claude;

namespace Singular.Host.Tests;

/// <summary>The agent's CLI session against small scripts standing in for the claude CLI.</summary>
public sealed class ClaudeCliSessionTests
{
    /// <summary>
    /// Writes the script with a sh shebang under the name claude in a fresh temp directory and
    /// makes it executable for the user, so the session can launch it directly. The two empty
    /// strings are passed as they stand, and the script's directory is the last argument.
    /// </summary>
    private static ClaudeCliOptions Cli(string script)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("singular-cli-").FullName, "claude");
        File.WriteAllText(path, "#!/bin/sh\n" + script);
        // File.SetUnixFileMode is unsupported on Windows, so these tests need a Unix-like system.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new ClaudeCliOptions(path, "", "", Path.GetDirectoryName(path)!);
    }

    [Fact]
    public async Task A_cli_that_exits_at_startup_is_reported_with_its_exit_code_and_stderr()
    {
        // The script writes one stderr line and exits with code 3 before printing any event, so
        // StartAsync must throw with both the code and that text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ClaudeCliSession.StartAsync(Cli("echo 'unknown option --bogus' >&2\nexit 3\n"), CancellationToken.None));

        Assert.Equal("claude CLI exited during startup (code 3). stderr: unknown option --bogus", error.Message);
    }

    [Fact]
    public async Task Turns_still_run_after_the_start_token_is_cancelled()
    {
        using var start = new CancellationTokenSource();
        // The script prints a system init line, then answers each stdin line with one successful
        // result event, so every turn ends after exactly one event.
        await using var session = await ClaudeCliSession.StartAsync(Cli(
            """
            echo '{"type":"system","subtype":"init","session_id":"s1","model":"m1"}'
            while read line; do echo '{"type":"result","is_error":false,"result":"done"}'; done
            """), start.Token);
        // Cancelling only after StartAsync returns shows that the running session is not bound to
        // the start token; the turn below uses its own 10 second timeout.
        start.Cancel();

        var events = new List<ClaudeStreamEvent>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await session.SendAsync("hello", e => { events.Add(e); return Task.CompletedTask; }, timeout.Token);

        // Only the result reaches the turn's callback, because the init line was consumed during
        // start-up.
        var result = Assert.IsType<ClaudeStreamEvent.Result>(Assert.Single(events));
        Assert.Equal((false, "done"), (result.IsError, result.FinalText));
    }
}
