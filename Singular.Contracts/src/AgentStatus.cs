namespace Singular.Contracts;
/// <summary>
/// Unknown is value zero, so an uninitialized status reads Unknown, not Idle.
/// </summary>
public enum AgentStatus
{
    Unknown, Idle, Starting, Running, Waiting, Stopping, Stopped, Errored, Crashed,
    // Other names the runtimes use for the same numbers, which AgentStatusProto carries.
    Created = Unknown, NotStarted = Unknown, Ready = Idle, Initializing = Starting, Completing = Running,
    Terminated = Stopped, Failed = Errored, Backoff = Crashed, Restarting = Crashed,
}
