/*
 * Turns each completed-turn usage record on the orchestrator's usage feed into a hub UsagePush and
 * passes it to the subscriber's callback. The returned subscription ends the forwarding when it is
 * disposed.
 */
using Google.Protobuf.WellKnownTypes;
using Singular.Contracts;
using Singular.Core.Orchestration;
using Singular.Hub.Protocol.V1;

namespace Singular.Host.Hub;

/// <summary>Completed turn usage, pushed as turns finish.</summary>
public sealed class OrchestratorUsageSource : IUsageSource
{
    private readonly IOrchestrator orchestrator;

    public OrchestratorUsageSource(IOrchestrator orchestrator)
    {
        this.orchestrator = orchestrator;
    }

    public IDisposable Subscribe(Func<UsagePush, Task> emit)
    {
        return orchestrator.UsageFeed.Subscribe(record => { emit(ToPush(record)); });
    }

    public static UsagePush ToPush(TurnUsageRecord record)
    {
        var push = new UsagePush
        {
            TurnId = record.TurnId.ToString(),
            AgentId = record.AgentId.Value.ToString(),
            AgentName = record.AgentName ?? "",
            TeamId = record.TeamId?.Value.ToString() ?? "",
            TeamName = record.TeamName ?? "",
            RunId = record.RunId?.ToString() ?? "",
            RootRunId = record.RootRunId?.ToString() ?? "",
            TaskId = record.TaskId?.ToString() ?? "",
            Ok = record.Ok,
            At = Timestamp.FromDateTimeOffset(record.At),
            DurationMs = record.Usage.DurationMs,
            ApiDurationMs = record.Usage.ApiDurationMs,
            ModelTurns = record.Usage.ModelTurns,
        };

        // Each per-model entry becomes its own ModelUsage, so one turn that used two models
        // carries two entries with separate token counts.
        foreach (var m in record.Usage.Models)
        {
            var model = new Singular.Hub.Protocol.V1.ModelUsage
            {
                Model = m.Model,
                InputTokens = m.InputTokens,
                OutputTokens = m.OutputTokens,
                CacheReadTokens = m.CacheReadTokens,
                CacheWriteTokens = m.CacheWriteTokens,
            };
            // Cost is set only when the record has one, so a turn without a known cost leaves that
            // field at its default rather than claiming a zero cost.
            if (m.CostMicroUsd is { } cost) model.CostMicroUsd = cost;
            push.Models.Add(model);
        }

        return push;
    }
}
