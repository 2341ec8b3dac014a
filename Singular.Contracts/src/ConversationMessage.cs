namespace Singular.Contracts;

public sealed record ConversationMessage(
    Guid MessageId,
    AgentId AgentId,
    MessageRole Role,
    string Text,
    DateTimeOffset Timestamp,
    MessageContext? Context = null);

/// <summary>Who a message came from and which team, task and run it belongs to.</summary>
public sealed record MessageContext(
    string? AgentName = null,
    TeamId? TeamId = null,
    string? TeamName = null,
    AgentId? SenderAgentId = null,
    string? SenderName = null,
    string? Kind = null,
    Guid? TaskId = null,
    string? CorrelationId = null,
    string? Body = null,
    Guid? RunId = null,
    Guid? RootRunId = null);
