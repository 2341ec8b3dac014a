using Singular.Contracts;

namespace Singular.Runtime.Abstractions;

/// <summary>
/// What the runtime does when an agent exits other than by a clean, requested shutdown.
/// </summary>
public enum SupervisionDecision
{
    /// <summary>Take no action beyond the <c>AgentCrashed</c> observation event.</summary>
    ReportOnly,

    /// <summary>Spawn a fresh agent of the same type under a new id.</summary>
    Restart,

    /// <summary>Remove the agent from the runtime.</summary>
    Terminate
}

/// <summary>
/// crashCount counts the current exit, so it is at least 1; comparing it to a limit caps restarts.
/// </summary>
public interface IAgentSupervisionPolicy
{
    /// <summary>
    /// Called when an agent has exited non-cleanly. <paramref name="crashCount"/> is the total
    /// number of unexpected exits this agent identity has had, including this one.
    /// </summary>
    SupervisionDecision OnCrash(AgentId id, int crashCount, Exception error);
}

/// <summary>The unsupervised default: every crash is only reported.</summary>
public sealed class ReportOnlySupervisionPolicy : IAgentSupervisionPolicy
{
    /// <summary>
    /// Ignores id, count and error, so this policy never restarts or terminates an agent.
    /// </summary>
    public SupervisionDecision OnCrash(AgentId id, int crashCount, Exception error)
        => SupervisionDecision.ReportOnly;
}
