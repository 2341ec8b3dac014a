using Singular.Contracts;

namespace Singular.Core.Orchestration;

/// <summary>
/// Events emitted by <see cref="IOrchestrator.ConversationEvents"/> describing an
/// in-flight agent reply. Two flavours so streaming consumers can render
/// chunks live while non-streaming consumers can stay on
/// <see cref="IOrchestrator.SendMessageAsync"/>.
///
/// The contract is intentionally framework-agnostic (no <see cref="System.IObservable{T}"/>)
/// so other surfaces can wrap the same primitive without inheriting Rx
/// as a public dependency.
/// </summary>
public abstract record ConversationStreamEvent
{
    /// <summary>
    /// One incremental chunk of in-flight model output. Consumers should
    /// expect a matching <see cref="FullMessage"/> later.
    /// </summary>
    public sealed record Chunk(string MessageId, string Text, bool IsFinal) : ConversationStreamEvent;

    /// <summary>
    /// Terminal event carrying the fully-materialised <see cref="ConversationMessage"/>.
    /// </summary>
    public sealed record FullMessage(ConversationMessage Message) : ConversationStreamEvent;
}
