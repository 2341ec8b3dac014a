/*
 * Exposes the inter-agent bus to gRPC callers by turning each protobuf request into a call on the
 * injected IInterAgentBus and mapping the result back into a response message. Each handler first
 * parses agent ids (and, for results, a task id) from strings into GUIDs and rejects malformed
 * ones with InvalidArgument before the bus is touched. Bus failures become gRPC statuses:
 * InvalidOperationException turns into FailedPrecondition, and NotSupportedException, caught only
 * when sending, into Unimplemented.
 */
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Singular.Contracts;
using Singular.Core.Coordination;
using Singular.Protocol;
using Singular.Protocol.V1;

namespace Singular.Host.Orchestration;

public sealed class InterAgentGrpcService : InterAgentBus.InterAgentBusBase
{
    private IInterAgentBus _bus;
    private ILogger<InterAgentGrpcService> _log;

    public InterAgentGrpcService(IInterAgentBus bus, ILogger<InterAgentGrpcService> log)
    {
        _bus = bus; _log = log;
    }

    public override async Task<ListTeammatesResponse> ListTeammates(ListTeammatesRequest request, ServerCallContext ctx)
    {
        // Parsing sits outside the try, so a malformed id surfaces as InvalidArgument rather than
        // being caught by the FailedPrecondition mapping below.
        var agentId = ParseAgentId(request.AgentId, "agent_id");
        try
        {
            var team = await _bus.ListTeammatesAsync(agentId, ctx.CancellationToken);
            var response = new ListTeammatesResponse();
            response.Teammates.AddRange(team.Select(t =>
            {
                // The teammate id goes back as a GUID string in the same shape ParseAgentId
                // accepts, so callers can reuse it directly in later requests.
                var summary = new TeammateSummary { AgentId = new AgentIdMessage { Value = t.Id.Value.ToString() }, Name = t.Name, Status = ProtoConverters.ToProto(t.Status) };
                summary.Capabilities.AddRange(t.Capabilities);
                return summary;
            }));
            return response;
        }
        catch (InvalidOperationException ex)
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, ex.Message));
        }
    }

    public override async Task<RouteAck> SendToTeammate(SendToTeammateRequest request, ServerCallContext ctx)
    {
        var from = ParseAgentId(request.FromAgentId, "from_agent_id");
        var to = ParseAgentId(request.ToAgentId, "to_agent_id");
        // Any value outside the three known modes, including an unset or newer enum value, is
        // rejected as InvalidArgument before the bus is called.
        var mode = request.Mode switch
        {
            RoutingModeProto.Direct => InterAgentRoutingMode.Direct,
            RoutingModeProto.Coordinator => InterAgentRoutingMode.Coordinator,
            RoutingModeProto.Broadcast => InterAgentRoutingMode.Broadcast,
            _ => throw new RpcException(new Status(StatusCode.InvalidArgument, $"unknown routing mode {request.Mode}")),
        };
        try
        {
            var messageId = await _bus.SendToTeammateAsync(
                from, to, mode, request.Text,
                string.IsNullOrEmpty(request.ConversationId) ? null : request.ConversationId,
                request.HopCount,
                ctx.CancellationToken);
            // AcceptedAt is the host's clock when the reply is built, not a time reported by the
            // bus.
            return new RouteAck { MessageId = messageId.ToString(), AcceptedAt = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) };
        }
        catch (NotSupportedException ex)
        {
            throw new RpcException(new Status(StatusCode.Unimplemented, ex.Message));
        }
        catch (InvalidOperationException ex)
        {
            // Rejections are logged at information level, since the bus refusing a message is an
            // expected outcome and not a host fault.
            _log.LogInformation("Team message rejected {From} -> {To}: {Reason}", from, to, ex.Message);
            throw new RpcException(new Status(StatusCode.FailedPrecondition, ex.Message));
        }
    }

    public override async Task<DelegateTaskResponse> DelegateTask(DelegateTaskRequest request, ServerCallContext ctx)
    {
        var from = ParseAgentId(request.FromAgentId, "from_agent_id");
        var to = ParseAgentId(request.ToAgentId, "to_agent_id");
        try
        {
            var receipt = await _bus.DelegateTaskAsync(from, to, request.TaskText, ctx.CancellationToken);
            return new DelegateTaskResponse
            {
                TaskId = receipt.TaskId.ToString(),
                MessageId = receipt.MessageId.ToString(),
                AcceptedAt = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
            };
        }
        catch (InvalidOperationException ex)
        {
            _log.LogInformation("Delegation rejected {From} -> {To}: {Reason}", from, to, ex.Message);
            throw new RpcException(new Status(StatusCode.FailedPrecondition, ex.Message));
        }
    }

    public override async Task<RouteAck> ReportResult(ReportResultRequest request, ServerCallContext ctx)
    {
        var from = ParseAgentId(request.FromAgentId, "from_agent_id");
        // A task id that is not a GUID fails here with InvalidArgument, matching how agent ids are
        // checked.
        if (!Guid.TryParse(request.TaskId, out var taskId))
            throw new RpcException(new Status(StatusCode.InvalidArgument, "task_id must be a GUID"));
        try
        {
            var messageId = await _bus.ReportResultAsync(from, taskId, request.ResultText, ctx.CancellationToken);
            return new RouteAck { MessageId = messageId.ToString(), AcceptedAt = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) };
        }
        catch (InvalidOperationException ex)
        {
            _log.LogInformation("Result report rejected from {From} for task {TaskId}: {Reason}", from, taskId, ex.Message);
            throw new RpcException(new Status(StatusCode.FailedPrecondition, ex.Message));
        }
    }

    private static AgentId ParseAgentId(AgentIdMessage msg, string field)
    {
        // A missing id message and an unparseable value produce the same error, naming the
        // offending protobuf field, e.g. "to_agent_id must be a GUID".
        if (msg is null || !Guid.TryParse(msg.Value, out var guid))
            throw new RpcException(new Status(StatusCode.InvalidArgument, $"{field} must be a GUID"));
        return new AgentId(guid);
    }
}
