/*
 * Covers the ways an agent launch can fail. The connection registry matches an agent's claim
 * against the id and token it was told to expect. A LocalAgentProcess whose child never connects
 * times out, fails and kills the child. The Claude agent's argument parser rejects a flag it does
 * not know. The timeout test runs a real child process through a recording launcher, so it can
 * check afterwards that the process ended.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Singular.Agents.Claude;
using Singular.Contracts;
using Singular.Protocol;
using Singular.Runtime.Local;

namespace Singular.Host.Tests;

/// <summary>The ways an agent launch is refused or fails.</summary>
public sealed class AgentLaunchTests
{
    /// <summary>
    /// A session whose first event is a Hello with sequence 1 and a "conversation" capability,
    /// enough for the registry's claim checks.
    /// </summary>
    private static AgentSession Session(AgentId id) =>
        new(new AgentEvent(Guid.NewGuid(), id, 1, DateTimeOffset.UtcNow,
            new AgentEventPayload.Hello(["conversation"], new Dictionary<string, string>())), null!);

    [Fact]
    public async Task A_wrong_launch_token_is_refused_and_the_right_one_still_connects()
    {
        var registry = new AgentConnectionRegistry();
        var id = AgentId.New();
        var token = LaunchToken.Mint();
        // Expect returns a task that completes with the session once a claim for this id and token
        // is accepted.
        var pending = registry.Expect(id, token);

        // A known id with the wrong token is refused as WrongToken, and an unknown id is refused
        // as NotExpected even with the right token.
        Assert.Equal(ConnectionClaim.WrongToken, registry.Claim(id, LaunchToken.Mint(), Session(id)));
        Assert.Equal(ConnectionClaim.NotExpected, registry.Claim(AgentId.New(), token, Session(id)));
        // Refused claims leave the expectation waiting.
        Assert.False(pending.IsCompleted);

        var session = Session(id);
        Assert.Equal(ConnectionClaim.Accepted, registry.Claim(id, token, session));
        // The accepted session is the same object the pending task delivers.
        Assert.Same(session, await pending);
    }

    [Fact]
    public async Task An_agent_that_never_connects_times_out_and_is_killed()
    {
        var dataDir = Directory.CreateTempSubdirectory("singular-launch-").FullName;
        // A one-second connect timeout against a child that only sleeps and never connects.
        var options = new LocalRuntimeOptions { DataDirectory = dataDir, ConnectTimeout = TimeSpan.FromSeconds(1) };
        var launcher = new RecordingLauncher();
        var agent = new LocalAgentProcess(
            new AgentDefinition(AgentId.New(), "silent", "claude.code", null, new Dictionary<string, System.Text.Json.JsonElement>()),
            new ProcessLaunchSpec("sleep", ["30"], dataDir),
            launcher, new AgentConnectionRegistry(), options, NullLogger.Instance);

        // The start times out and the agent is marked Failed.
        await Assert.ThrowsAsync<TimeoutException>(() => agent.StartAsync(CancellationToken.None));
        Assert.Equal(AgentStatus.Failed, agent.Status);
        // The child must have exited already or do so within Exits' ten seconds.
        Assert.True(launcher.Handle!.HasExited || await Exits(launcher.Handle));
        await agent.DisposeAsync();
        Directory.Delete(dataDir, recursive: true);
    }

    [Fact]
    public void The_claude_agent_refuses_an_unknown_flag()
    {
        var error = Assert.Throws<ArgumentException>(() =>
            ClaudeAgentArgs.Parse(["--agent-id", Guid.NewGuid().ToString(), "--socket", "/tmp/s", "--colour", "blue"]));
        Assert.Contains("--colour", error.Message);
    }

    /// <summary>
    /// Returns true only after the wait completes; if the wait ends another way, it leaves by
    /// exception.
    /// </summary>
    private static async Task<bool> Exits(IProcessHandle handle)
    {
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await handle.WaitForExitAsync(wait.Token);
        return true;
    }

    /// <summary>
    /// Launches through DefaultProcessLauncher and keeps the handle, so the test can check the
    /// child after the timeout.
    /// </summary>
    private sealed class RecordingLauncher : IProcessLauncher
    {
        public IProcessHandle? Handle { get; private set; }

        public async Task<IProcessHandle> LaunchAsync(ProcessLaunchSpec spec, CancellationToken ct) =>
            Handle = await new DefaultProcessLauncher().LaunchAsync(spec, ct);
    }
}
