namespace Singular.Contracts;
/// <summary>
/// Unknown is value zero, so an uninitialized status reads Unknown, not Idle.
/// </summary>
public enum AgentStatus { Unknown, Idle, Starting, Running, Waiting, Stopping, Stopped, Errored, Crashed }
