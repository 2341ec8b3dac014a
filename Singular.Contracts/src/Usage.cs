namespace Singular.Contracts;

/// <summary>
/// One model's tally within a turn: tokens by kind plus the billed cost. A turn can fan out
/// across several models, so a TurnUsage carries one of these per distinct model. Kind-specific
/// tokens live in typed columns rather than a heterogeneous array, but mirror the Anthropic
/// kinds so a token-granular price sheet can reconstruct the bill.
/// </summary>
public sealed record ModelUsage(
    string Model,                  // e.g. "claude-sonnet-4-5"
    long InputTokens,              // uncached input tokens
    long OutputTokens,
    long CacheReadTokens = 0,
    long CacheWriteTokens = 0,
    /// <summary>Billed cost in micro-USD as reported (integer, so cross-turn sums are exact).
    /// Null when this row was priced with no price sheet — the tokens are real but the dollars
    /// are a guess, so it must count as an unpriced turn, not as $0.00 (which would be a lie).</summary>
    long? CostMicroUsd = null)
{
    /// <summary>Converts a decimal USD figure to whole micro-USD, or null when there is no figure.
    /// The single seam that keeps creeping float dust out of the store.</summary>
    public static long? ToMicroUsd(double? usd) =>
        usd is { } v && double.IsFinite(v) && v >= 0 ? (long)Math.Round(v * 1_000_000) : null;
}

/// <summary>What one prompt→final-result turn consumed, across all the models it touched.</summary>
public sealed record TurnUsage(
    IReadOnlyList<ModelUsage> Models,   // one entry per distinct model
    long DurationMs = 0,                // wall duration of the turn (hook envelope)
    long ApiDurationMs = 0,             // time actually waiting on the model API
    int ModelTurns = 0);                // 1-based count of agentic turns

/// <summary>One completed turn, ready to be appended to the usage store. Agent and team
/// labels are denormalized so because-why queries don't have to join to the registry for
/// names — a turn's record stays true even after the agent is stopped and re-spawned.</summary>
public sealed record TurnUsageRecord(
    Guid TurnId,
    AgentId AgentId,
    string AgentName,
    TeamId? TeamId,
    string? TeamName,
    Guid? RunId,                   // caller-supplied correlation; null for agent-owned loops
    Guid? RootRunId,               // the run the work was ultimately caused by
    Guid? TaskId,                  // the team task this agent was working, if any — set by the
                                   // framework from the assignment, never reported by the agent
    bool Ok,                       // CC reported a success or is_error=false result
    DateTimeOffset At,
    TurnUsage Usage);
