/*
 * Manages agents on one machine by sending each operation to the hub as a RemoteCallRequest
 * envelope carrying the machine id, the method name and a serialised payload. Reply bytes are
 * decoded with the matching protobuf parser. A concurrent cache keyed by AgentId holds one
 * RemoteAgent per id, and Track creates or refreshes entries from the agent summaries returned by
 * create or list. Spawn and removal publish RuntimeEvents on Events, and agents reach back through
 * the internal Session, MachineId and CallAsync for their own calls and event streams.
 */
using System.Collections.Concurrent;
using System.Reactive.Subjects;
using Google.Protobuf;
using Singular.Contracts;
using Singular.Hub.Protocol.V1;
using Singular.Protocol.V1;
using Singular.Runtime.Abstractions;
using Singular.Protocol;

namespace Singular.Runtime.Remote;

/// <summary>
/// <see cref="IAgentRuntime"/> over the hub's Desktop API: the desktop tells the hub to drive a machine
/// it owns. Every call flows desktop → hub (bearer) → machine — management traffic never bypasses the hub.
/// The machine-facing RPCs ride inside <see cref="Singular.Hub.Protocol.V1.RemoteCallRequest"/> envelopes.
/// </summary>
public sealed class RemoteAgentRuntime : IAgentRuntime, IAsyncDisposable
{
    /// <summary>
    /// Track uses GetOrAdd on this cache, so repeated lists return the same instances with
    /// refreshed state.
    /// </summary>
    private readonly ConcurrentDictionary<AgentId, RemoteAgent> _agents = new();
    private readonly Subject<RuntimeEvent> _events = new();

    public RemoteAgentRuntime(HubSession session, Guid machineId)
    {
        Session = session;
        MachineId = machineId;
    }

    public IObservable<RuntimeEvent> Events => _events;

    public async Task<IAgent> SpawnAsync(AgentDefinition definition, CancellationToken ct)
    {
        var request = new CreateAgentRequest { Definition = ToProto(definition) };
        var response = CreateAgentResponse.Parser.ParseFrom(
            await CallAsync("CreateAgent", request.ToByteString(), ct));
        var agent = Track(response.Agent);
        // Waits until the new agent's event stream has headers before announcing the spawn. If the
        // stream fails or is cancelled first, this throws and no AgentSpawned is published, though
        // the agent stays cached.
        await agent.SubscriptionReady.WaitAsync(ct);
        _events.OnNext(new RuntimeEvent.AgentSpawned(agent.Id, agent.AgentType, DateTimeOffset.UtcNow));
        return agent;
    }

    public async Task<IReadOnlyList<IAgent>> ListAsync(CancellationToken ct)
    {
        var response = ListAgentsResponse.Parser.ParseFrom(
            await CallAsync("ListAgents", new ListAgentsRequest().ToByteString(), ct));
        // Agents absent from the reply stay in the cache; only the returned ones are added or
        // refreshed.
        return [.. response.Agents.Select(Track)];
    }

    public async Task<IAgent?> GetAsync(AgentId id, CancellationToken ct)
    {
        if (_agents.TryGetValue(id, out var known))
        {
            return known;
        }
        // A cache miss triggers a full list, so an agent created outside this runtime can still be
        // found; an id the machine does not report yields null.
        await ListAsync(ct); // refresh the cache before answering
        return _agents.TryGetValue(id, out var agent) ? agent : null;
    }

    public async Task RemoveAsync(AgentId id, CancellationToken ct)
    {
        await CallAsync("DeleteAgent", new DeleteAgentRequest
        {
            Id = new AgentIdMessage { Value = id.Value.ToString() },
        }.ToByteString(), ct);
        // The remote delete runs first, so if it throws, the cache and events are untouched. An id
        // that was never cached locally is still announced as removed.
        if (_agents.TryRemove(id, out var removed))
        {
            await removed.DisposeAsync();
        }
        _events.OnNext(new RuntimeEvent.AgentRemoved(id, DateTimeOffset.UtcNow));
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var agent in _agents.Values)
        {
            // Each agent's disposal cancels its pump and completes its event stream before the
            // cache is cleared.
            await agent.DisposeAsync();
        }
        _agents.Clear();
        _events.OnCompleted();
    }

    internal HubSession Session { get; }
    internal Guid MachineId { get; }

    /// <summary>One hub-forwarded unary RPC.</summary>
    internal async Task<ByteString> CallAsync(string method, ByteString payload, CancellationToken ct)
    {
        var response = await Session.Client.CallAsync(new RemoteCallRequest
        {
            MachineId = MachineId.ToString(),
            Method = method,
            Payload = payload,
        }, Session.AuthHeaders, cancellationToken: ct);
        return response.Payload;
    }

    private RemoteAgent Track(AgentSummary summary)
    {
        var id = ProtoConverters.ToDomain(summary.Id);
        // The factory runs only for unseen ids, so the agent type is fixed at creation and later
        // summaries update only status and capabilities.
        var agent = _agents.GetOrAdd(id, _ => new RemoteAgent(this, id, summary.AgentType));
        agent.Refresh(summary);
        return agent;
    }

    private static AgentDefinitionProto ToProto(AgentDefinition d)
    {
        // A missing team becomes an empty id string, because protobuf string fields cannot be
        // assigned null.
        var proto = new AgentDefinitionProto
        {
            Id = new AgentIdMessage { Value = d.Id.Value.ToString() },
            Name = d.Name,
            AgentType = d.AgentType,
            TeamId = new TeamIdMessage { Value = d.TeamId?.Value.ToString() ?? "" },
        };
        // An empty config leaves Config unset; otherwise the dictionary is serialised to JSON and
        // parsed into a protobuf Struct.
        if (d.Config.Count > 0)
        {
            var json = System.Text.Json.JsonSerializer.Serialize(d.Config);
            proto.Config = Google.Protobuf.WellKnownTypes.Struct.Parser.ParseJson(json);
        }
        var runtime = ProtoConverters.ToProto(d.Runtime);
        // Runtime is assigned only when the converter returns a value.
        if (runtime is not null)
        {
            proto.Runtime = runtime;
        }
        return proto;
    }
}
