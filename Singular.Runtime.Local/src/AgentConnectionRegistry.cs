using System.Collections.Concurrent;
using Singular.Contracts;
using Singular.Protocol;

namespace Singular.Runtime.Local;

/// <summary>
/// The agents this host has launched and is waiting to hear from: each expected agent id with the
/// launch token it was given. An agent that connects back on the socket claims its entry by
/// presenting that token; the waiting launcher then receives the agent's session.
/// </summary>
public sealed class AgentConnectionRegistry
{
    private readonly ConcurrentDictionary<AgentId, (string Token, TaskCompletionSource<AgentSession> Session)> _expected = new();

    /// <summary>Registers an expected agent; the task completes when the agent claims it.</summary>
    public Task<AgentSession> Expect(AgentId id, string launchToken)
    {
        var pending = new TaskCompletionSource<AgentSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A new launch of the same agent replaces an older expectation, which then fails.
        if (_expected.TryGetValue(id, out var previous))
            previous.Session.TrySetException(new InvalidOperationException($"Agent {id} was launched again"));
        _expected[id] = (launchToken, pending);
        return pending.Task;
    }

    /// <summary>Drops an expectation, failing its waiter with the given error.</summary>
    public void Cancel(AgentId id, Exception error)
    {
        if (_expected.TryRemove(id, out var entry))
            entry.Session.TrySetException(error);
    }

    /// <summary>
    /// An agent connecting back: accepted only when the agent is expected and presents its own
    /// launch token. A wrong token leaves the expectation in place for the real agent.
    /// </summary>
    public ConnectionClaim Claim(AgentId id, string presentedToken, AgentSession session)
    {
        if (!_expected.TryGetValue(id, out var entry))
            return ConnectionClaim.NotExpected;
        if (!LaunchToken.Matches(entry.Token, presentedToken))
            return ConnectionClaim.WrongToken;
        if (!_expected.TryRemove(new KeyValuePair<AgentId, (string, TaskCompletionSource<AgentSession>)>(id, entry)))
            return ConnectionClaim.NotExpected;
        return entry.Session.TrySetResult(session) ? ConnectionClaim.Accepted : ConnectionClaim.NotExpected;
    }
}
