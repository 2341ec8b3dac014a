using System.Collections.Concurrent;

using Singular.Contracts;

namespace Singular.Core.Orchestration;

/// <summary>
/// The committed per-agent conversation: the role-tagged messages sent to and
/// received from the agent's session, which IS the agent's reconstructable context. A
/// session is one-shot, so this record — not the session — is what restart-with-context replays.
/// Nothing is persisted.
/// </summary>
public sealed class InMemoryConversationStore : IConversationStore
{
    private readonly ConcurrentDictionary<AgentId, List<ConversationMessage>> _messages = new();

    public void Append(AgentId id, ConversationMessage message)
    {
        // GetOrAdd keeps one list per id. The list itself is not thread-safe, so every access
        // locks on it.
        var list = _messages.GetOrAdd(id, _ => new List<ConversationMessage>());
        lock (list)
        {
            list.Add(message);
        }
    }

    public IReadOnlyList<ConversationMessage> Snapshot(AgentId id)
    {
        if (!_messages.TryGetValue(id, out var list))
        {
            return Array.Empty<ConversationMessage>();
        }

        // Copying under the lock gives callers an array that later appends cannot change. An
        // unknown id yields an empty array.
        lock (list)
        {
            return list.ToArray();
        }
    }

    public void Clear(AgentId id)
    {
        _messages.TryRemove(id, out _);
    }
}
