/*
 * Forwards each message on the orchestrator's conversation feed to a hub subscriber as a
 * ConversationPush. Disposing the returned subscription stops the forwarding, and ToPush is static
 * so the same mapping can be used without a feed.
 */
using Google.Protobuf.WellKnownTypes;
using Singular.Contracts;
using Singular.Core.Orchestration;
using Singular.Hub.Protocol.V1;

namespace Singular.Host.Hub;

/// <summary>Conversation messages as they land, pushed to each hub subscriber.</summary>
public sealed class OrchestratorConversationSource : IConversationSource
{
    private readonly IOrchestrator orchestrator;

    public OrchestratorConversationSource(IOrchestrator orchestrator)
    {
        this.orchestrator = orchestrator;
    }

    public IDisposable Subscribe(Func<ConversationPush, Task> emit)
    {
        return orchestrator.ConversationFeed.Subscribe(item =>
        {
            emit(ToPush(item.Agent, item.Message));
        });
    }

    public static ConversationPush ToPush(AgentId agentId, ConversationMessage message)
    {
        var push = new ConversationPush
        {
            AgentId = agentId.Value.ToString(),
            MessageId = message.MessageId.ToString(),
            Role = message.Role.ToString().ToLowerInvariant(),
            Text = message.Text,
            At = Timestamp.FromDateTimeOffset(message.Timestamp),
        };

        // A message without context is sent with only its base fields, and the context fields stay
        // empty.
        if (message.Context is not { } c) return push;

        // Each null context value becomes an empty string, because protobuf string fields cannot
        // hold null.
        push.AgentName = c.AgentName ?? "";
        push.TeamId = c.TeamId?.Value.ToString() ?? "";
        push.TeamName = c.TeamName ?? "";
        push.SenderAgentId = c.SenderAgentId?.Value.ToString() ?? "";
        push.SenderName = c.SenderName ?? "";
        push.Kind = c.Kind ?? "";
        push.TaskId = c.TaskId?.ToString() ?? "";
        push.CorrelationId = c.CorrelationId ?? "";
        push.Body = c.Body ?? "";
        push.RunId = c.RunId?.ToString() ?? "";

        return push;
    }
}
