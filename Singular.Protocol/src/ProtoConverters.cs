using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Singular.Contracts;
using Singular.Protocol.V1;

namespace Singular.Protocol;

/// <summary>Conversions between domain types and generated protobuf messages.</summary>
public static class ProtoConverters
{
    public static AgentIdMessage ToProto(this AgentId id)
        => new() { Value = id.ToString() };

    public static AgentId ToDomain(this AgentIdMessage m)
        => AgentId.Parse(m.Value);

    public static TeamIdMessage ToProto(this TeamId id)
        => new() { Value = id.ToString() };

    public static TeamId ToDomain(this TeamIdMessage m)
        => TeamId.Parse(m.Value);

    /// <summary>
    /// Plain numeric casts, so the domain and protobuf enums must keep the same underlying values;
    /// a value with no matching member passes through unchecked in either direction.
    /// </summary>
    public static AgentStatusProto ToProto(this AgentStatus s)
        => (AgentStatusProto)s;

    public static AgentStatus ToDomain(this AgentStatusProto s)
        => (AgentStatus)s;

    public static Timestamp ToProto(this DateTimeOffset t)
        => Timestamp.FromDateTimeOffset(t);

    public static DateTimeOffset ToDomain(this Timestamp t)
        => t.ToDateTimeOffset();

    public static AgentEventProto ToProto(this AgentEvent ev)
    {
        var proto = new AgentEventProto
        {
            EventId = ev.EventId.ToString(),
            AgentId = ev.AgentId.ToProto(),
            Sequence = ev.Sequence,
            Timestamp = ev.Timestamp.ToProto(),
        };

        switch (ev.Payload)
        {
            case AgentEventPayload.StatusChanged sc:
                proto.StatusChanged = new StatusChangedPayload
                {
                    Previous = sc.Previous.ToProto(),
                    Current = sc.Current.ToProto(),
                };
                break;
            case AgentEventPayload.MessageChunk mc:
                proto.MessageChunk = new MessageChunkPayload
                {
                    MessageId = mc.MessageId,
                    Text = mc.Text,
                    IsFinal = mc.IsFinal,
                    InReplyTo = mc.InReplyTo ?? "",
                };
                break;
            case AgentEventPayload.ToolCallRequested tr:
                proto.ToolCallRequested = new ToolCallRequestedPayload
                {
                    ToolCallId = tr.ToolCallId,
                    ToolName = tr.ToolName,
                    ArgumentsJson = tr.ArgumentsJson,
                };
                break;
            case AgentEventPayload.ToolCallCompleted tc:
                proto.ToolCallCompleted = new ToolCallCompletedPayload
                {
                    ToolCallId = tc.ToolCallId,
                    Success = tc.Success,
                    ResultJson = tc.ResultJson,
                };
                break;
            case AgentEventPayload.Log l:
                proto.Log = new LogPayload
                {
                    Level = l.Level,
                    Message = l.Message,
                };
                break;
            case AgentEventPayload.Error e:
                proto.Error = new ErrorPayload
                {
                    Code = e.Code,
                    Message = e.Message,
                    InReplyTo = e.InReplyTo ?? "",
                };
                break;
            case AgentEventPayload.TurnCompleted t:
                // Failure is mapped to the protobuf Error field and coalesced to "", but InReplyTo
                // is copied as is.
                proto.TurnCompleted = new TurnCompletedPayload { InReplyTo = t.InReplyTo, Ok = t.Ok, Error = t.Failure ?? "" };
                if (t.Usage is not null)
                    proto.TurnCompleted.Usage = t.Usage.ToProto();
                break;
            case AgentEventPayload.Hello h:
            {
                var hello = new HelloPayload();
                hello.Capabilities.AddRange(h.Capabilities);
                // Metadata entries are copied into the protobuf map one by one, and a later key
                // overwrites an earlier one.
                foreach (var (k, v) in h.Metadata)
                    hello.Metadata[k] = v;
                proto.Hello = hello;
                break;
            }
        }

        return proto;
    }

    public static AgentEvent ToDomain(this AgentEventProto e)
    {
        // Each oneof case rebuilds its domain payload; NullIfEmpty restores the nulls that ToProto
        // encoded as empty strings.
        AgentEventPayload payload = e.PayloadCase switch
        {
            AgentEventProto.PayloadOneofCase.StatusChanged => new AgentEventPayload.StatusChanged(
                e.StatusChanged.Previous.ToDomain(),
                e.StatusChanged.Current.ToDomain()),

            AgentEventProto.PayloadOneofCase.MessageChunk => new AgentEventPayload.MessageChunk(
                e.MessageChunk.MessageId,
                e.MessageChunk.Text,
                e.MessageChunk.IsFinal,
                NullIfEmpty(e.MessageChunk.InReplyTo)),

            AgentEventProto.PayloadOneofCase.ToolCallRequested => new AgentEventPayload.ToolCallRequested(
                e.ToolCallRequested.ToolCallId,
                e.ToolCallRequested.ToolName,
                e.ToolCallRequested.ArgumentsJson),

            AgentEventProto.PayloadOneofCase.ToolCallCompleted => new AgentEventPayload.ToolCallCompleted(
                e.ToolCallCompleted.ToolCallId,
                e.ToolCallCompleted.Success,
                e.ToolCallCompleted.ResultJson),

            AgentEventProto.PayloadOneofCase.Log => new AgentEventPayload.Log(
                e.Log.Level,
                e.Log.Message),

            AgentEventProto.PayloadOneofCase.Error => new AgentEventPayload.Error(
                e.Error.Code,
                e.Error.Message,
                NullIfEmpty(e.Error.InReplyTo)),

            AgentEventProto.PayloadOneofCase.TurnCompleted => new AgentEventPayload.TurnCompleted(
                e.TurnCompleted.InReplyTo,
                e.TurnCompleted.Ok,
                NullIfEmpty(e.TurnCompleted.Error),
                e.TurnCompleted.Usage.ToDomain()),

            AgentEventProto.PayloadOneofCase.Hello => new AgentEventPayload.Hello(
                e.Hello.Capabilities.ToList(),
                e.Hello.Metadata.ToDictionary(kv => kv.Key, kv => kv.Value)),

            _ => new AgentEventPayload.Log("info", "(empty)"),
        };

        // Guid.Parse throws when EventId is not a valid GUID, so an event without an id cannot be
        // decoded.
        return new AgentEvent(
            Guid.Parse(e.EventId),
            e.AgentId.ToDomain(),
            e.Sequence,
            e.Timestamp.ToDomain(),
            payload);
    }

    public static TurnUsageProto ToProto(this TurnUsage usage)
    {
        var proto = new TurnUsageProto
        {
            DurationMs = usage.DurationMs,
            ApiDurationMs = usage.ApiDurationMs,
            ModelTurns = usage.ModelTurns,
        };
        foreach (var model in usage.Models)
        {
            var m = new ModelUsageProto
            {
                Model = model.Model,
                InputTokens = model.InputTokens,
                OutputTokens = model.OutputTokens,
                CacheReadTokens = model.CacheReadTokens,
                CacheWriteTokens = model.CacheWriteTokens,
            };
            // CostMicroUsd is sent only when the domain value has one, so the receiver can tell
            // "no cost" apart from a cost of zero. For example, a cost of 0 sets the field,
            // HasCostMicroUsd is true, and decoding gives 0 rather than null.
            if (model.CostMicroUsd is { } cost)
                m.CostMicroUsd = cost;
            proto.Models.Add(m);
        }
        return proto;
    }

    /// <summary>
    /// Accepts a null message, which is what an unset Usage field reads as, and returns null for
    /// it.
    /// </summary>
    public static TurnUsage? ToDomain(this TurnUsageProto? proto)
        => proto is null ? null : new TurnUsage(
            proto.Models.Select(m => new ModelUsage(
                m.Model, m.InputTokens, m.OutputTokens, m.CacheReadTokens, m.CacheWriteTokens,
                m.HasCostMicroUsd ? m.CostMicroUsd : null)).ToList(),
            proto.DurationMs,
            proto.ApiDurationMs,
            proto.ModelTurns);

    public static AgentRuntimeProto? ToProto(this AgentRuntimeSpec runtime)
    {
        if (runtime.IsDefault)
            return null;
        var proto = new AgentRuntimeProto { Kind = runtime.Kind };
        if (runtime.Settings.Count > 0)
            proto.Settings = Struct.Parser.ParseJson(System.Text.Json.JsonSerializer.Serialize(runtime.Settings));
        return proto;
    }

    public static AgentRuntimeSpec ToDomain(this AgentRuntimeProto? proto)
    {
        if (proto is null)
            return AgentRuntimeSpec.Process;
        Dictionary<string, System.Text.Json.JsonElement>? settings = null;
        // With no settings, null is passed to AgentRuntimeSpec.Of instead of an empty dictionary.
        if (proto.Settings?.Fields is { Count: > 0 })
        {
            using var doc = System.Text.Json.JsonDocument.Parse(JsonFormatter.Default.Format(proto.Settings));
            // Each value is cloned because the JsonDocument is disposed when the block ends, and
            // its JsonElements are no longer valid after that.
            settings = doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
        }
        return AgentRuntimeSpec.Of(proto.Kind, settings);
    }

    private static string? NullIfEmpty(string s)
        => string.IsNullOrEmpty(s) ? null : s;
}
