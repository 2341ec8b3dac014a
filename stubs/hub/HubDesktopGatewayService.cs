// Stand-in hub: HubDesktopGateway, the side the desktop and agents' tools call — sign-in, machines,
// calls routed to a machine's Connect stream, leases and approvals.
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Singular.Hub.Protocol.V1;

namespace Singular.Stubs.Hub;

public sealed class HubDesktopGatewayService(HubState state, IHostApplicationLifetime lifetime, ILogger<HubDesktopGatewayService> log) : HubDesktopGateway.HubDesktopGatewayBase
{
    public override Task<SignInResponse> SignIn(SignInRequest request, ServerCallContext context)
    {
        var settings = state.Settings;
        if (settings.Email.Length == 0
            || !string.Equals(request.Email.Trim(), settings.Email, StringComparison.OrdinalIgnoreCase)
            || request.Password != settings.Password)
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Email or password is wrong"));
        var (token, expiresAt) = state.IssueToken(null);
        log.LogInformation("{Email} signed in", settings.Email);
        return Task.FromResult(new SignInResponse { Token = token, ExpiresAt = Timestamp.FromDateTimeOffset(expiresAt) });
    }

    public override Task<SignInResponse> SignInMachine(SignInMachineRequest request, ServerCallContext context)
    {
        var machine = state.RequireMachine(request.MachineId, request.Credential);
        var (token, expiresAt) = state.IssueToken(machine.Id);
        return Task.FromResult(new SignInResponse { Token = token, ExpiresAt = Timestamp.FromDateTimeOffset(expiresAt) });
    }

    public override Task<ListMachinesResponse> ListMachines(ListMachinesRequest request, ServerCallContext context)
    {
        state.RequireBearer(context);
        var response = new ListMachinesResponse();
        foreach (var m in state.Machines.OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            var info = new MachineInfo { MachineId = m.Id, DisplayName = m.DisplayName, Online = m.Link is not null, AgentCount = m.Directory.Agents.Count };
            if (m.LastSeenAt is { } seen) info.LastSeenAt = Timestamp.FromDateTimeOffset(seen);
            response.Machines.Add(info);
        }
        return Task.FromResult(response);
    }

    public override Task<FindAgentsResponse> FindAgents(FindAgentsRequest request, ServerCallContext context)
    {
        state.RequireBearer(context);
        var response = new FindAgentsResponse();
        foreach (var m in state.Machines.Where(m => !request.OnlineOnly || m.Link is not null))
            foreach (var agent in m.Directory.Agents.Where(a => Fits(a, request.RequiredCapabilities, request.LendableOnly)))
                response.Agents.Add(new FoundAgent { MachineId = m.Id, MachineName = m.DisplayName, MachineOnline = m.Link is not null, Agent = agent });
        return Task.FromResult(response);
    }

    public override async Task<RemoteCallResponse> Call(RemoteCallRequest request, ServerCallContext context)
    {
        state.RequireBearer(context);
        var link = state.RequireLink(request.MachineId);
        var payload = await link.CallOkAsync(request.Method, request.Payload, context.CancellationToken);
        return new RemoteCallResponse { Payload = payload };
    }

    /// <summary>
    /// One routed subscription: the host acks the subscribe, then its RoutedEvents are passed on
    /// until one says completed or the caller goes away (then the host is told to unsubscribe).
    /// </summary>
    public override async Task Subscribe(RemoteSubscribeRequest request, IServerStreamWriter<RemoteEvent> responseStream, ServerCallContext context)
    {
        state.RequireBearer(context);
        if (request.Method.Length == 0)
            throw new RpcException(new Status(StatusCode.InvalidArgument, "method is required"));
        var link = state.RequireLink(request.MachineId);
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, lifetime.ApplicationStopping);
        var ct = stopping.Token;
        var subscriptionId = Guid.NewGuid().ToString("N");
        var events = link.OpenSubscription(subscriptionId);
        try
        {
            var ack = await link.CallAsync(request.Method, request.Payload, ct, subscriptionId);
            if (!ack.Ok) throw new RpcException(new Status(StatusCode.Unknown, ack.Error));
            await context.WriteResponseHeadersAsync([]);

            await foreach (var routed in events.ReadAllAsync(ct))
            {
                if (!routed.Payload.IsEmpty)
                    await responseStream.WriteAsync(new RemoteEvent { Payload = routed.Payload }, ct);
                if (routed.Completed) break;
            }
        }
        finally
        {
            link.CloseSubscription(subscriptionId);
            if (!link.IsClosed)
                _ = link.CallAsync("Unsubscribe", ByteString.CopyFromUtf8(subscriptionId), CancellationToken.None)
                    .ContinueWith(t => _ = t.Exception, TaskScheduler.Default);
        }
    }

    /// <summary>Asks each fitting lendable agent's machine in turn to grant a lease, and keeps the first yes.</summary>
    public override async Task<BorrowAgentResponse> BorrowAgent(BorrowAgentRequest request, ServerCallContext context)
    {
        var borrower = state.RequireBearer(context);
        var seconds = Math.Clamp(request.LeaseSeconds <= 0 ? 1800 : request.LeaseSeconds, 60, 4 * 3600);
        var reasons = new List<string>();
        foreach (var m in state.Machines.Where(m => m.Link is not null && m.Id != borrower))
        {
            foreach (var agent in m.Directory.Agents.Where(a => Fits(a, request.RequiredCapabilities, lendableOnly: true)))
            {
                var handle = new LeaseHandle
                {
                    LeaseId = Guid.NewGuid().ToString(),
                    LenderMachineId = m.Id,
                    AgentId = agent.AgentId,
                    AgentName = agent.Name,
                    ExpiresAt = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow.AddSeconds(seconds)),
                };
                var grant = new GrantLeasePayload { LeaseId = handle.LeaseId, AgentId = agent.AgentId, ExpiresAt = handle.ExpiresAt };
                try
                {
                    var decision = LeaseGrantDecision.Parser.ParseFrom(await m.Link!.CallOkAsync("GrantLease", grant.ToByteString(), context.CancellationToken));
                    if (decision.Granted)
                    {
                        state.Leases[handle.LeaseId] = new Lease(handle);
                        log.LogInformation("Lease {LeaseId}: agent {Agent} on {Name} for {Seconds}s", handle.LeaseId, agent.Name, m.DisplayName, seconds);
                        _ = ExpireAsync(handle.LeaseId, TimeSpan.FromSeconds(seconds));
                        return new BorrowAgentResponse { Granted = handle };
                    }
                    reasons.Add($"{agent.Name}: {decision.Reason}");
                }
                catch (RpcException ex)
                {
                    reasons.Add($"{agent.Name}: {ex.Status.Detail}");
                }
            }
        }
        return new BorrowAgentResponse
        {
            DeniedReason = reasons.Count == 0 ? "no lendable agent with those capabilities is online" : string.Join("; ", reasons),
        };
    }

    public override async Task<ReturnLeaseResponse> ReturnLease(ReturnLeaseRequest request, ServerCallContext context)
    {
        state.RequireBearer(context);
        if (!state.Leases.TryRemove(request.LeaseId, out var lease))
            throw new RpcException(new Status(StatusCode.NotFound, "no such lease"));
        await RevokeAsync(lease, context.CancellationToken);
        return new ReturnLeaseResponse();
    }

    /// <summary>A lease not returned before its ExpiresAt is revoked on its lender then.</summary>
    private async Task ExpireAsync(string leaseId, TimeSpan after)
    {
        try
        {
            await Task.Delay(after, lifetime.ApplicationStopping);
            if (state.Leases.TryRemove(leaseId, out var lease))
            {
                log.LogInformation("Lease {LeaseId} expired", leaseId);
                await RevokeAsync(lease, lifetime.ApplicationStopping);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or RpcException) { }
    }

    private async Task RevokeAsync(Lease lease, CancellationToken ct)
    {
        var revoke = new GrantLeasePayload { LeaseId = lease.Handle.LeaseId, AgentId = lease.Handle.AgentId };
        if (state.FindMachine(lease.Handle.LenderMachineId)?.Link is { } link)
            await link.CallOkAsync("RevokeLease", revoke.ToByteString(), ct);
    }

    public override Task<ListJoinRequestsResponse> ListJoinRequests(ListJoinRequestsRequest request, ServerCallContext context)
    {
        state.RequireBearer(context);
        var now = DateTimeOffset.UtcNow;
        var response = new ListJoinRequestsResponse();
        response.Requests.AddRange(state.JoinRequests.Values
            .Where(r => r.State == "pending" && r.Info.ExpiresAt.ToDateTimeOffset() > now)
            .Select(r => r.Info));
        return Task.FromResult(response);
    }

    public override Task<DecideJoinRequestResponse> DecideJoinRequest(DecideJoinRequestRequest request, ServerCallContext context)
    {
        state.RequireBearer(context);
        if (!state.JoinRequests.TryGetValue(request.RequestId, out var pending) || pending.State != "pending")
            throw new RpcException(new Status(StatusCode.NotFound, "That request is no longer pending"));
        if (request.Approve)
        {
            pending.Credential = state.Pair(pending.Info.MachineId, pending.Info.DisplayName);
            pending.State = "approved";
        }
        else
            pending.State = "rejected";
        log.LogInformation("Join request {RequestId} of {Name} {State}", request.RequestId, pending.Info.DisplayName, pending.State);
        return Task.FromResult(new DecideJoinRequestResponse());
    }

    public override Task<ListToolRequestsResponse> ListToolRequests(ListToolRequestsRequest request, ServerCallContext context)
    {
        state.RequireBearer(context);
        var now = DateTimeOffset.UtcNow;
        var response = new ListToolRequestsResponse();
        response.Requests.AddRange(state.ToolRequests.Values
            .Where(r => r.State == "pending" && r.Info.ExpiresAt.ToDateTimeOffset() > now)
            .Select(r => r.Info));
        return Task.FromResult(response);
    }

    /// <summary>An approved tool enters the library, and the online machines wearing one of its labels get a new snapshot.</summary>
    public override async Task<DecideToolRequestResponse> DecideToolRequest(DecideToolRequestRequest request, ServerCallContext context)
    {
        state.RequireBearer(context);
        if (!state.ToolRequests.TryGetValue(request.RequestId, out var pending) || pending.State != "pending")
            throw new RpcException(new Status(StatusCode.NotFound, "That request is no longer pending"));
        pending.State = request.Approve ? "approved" : "rejected";
        log.LogInformation("Tool {Slug} {Version} {State}", pending.Info.Slug, pending.Info.Version, pending.State);
        if (!request.Approve) return new DecideToolRequestResponse();

        state.Library[pending.Digest] = new LibraryEntry(pending.Info.Slug, pending.Info.Version, pending.Digest,
            pending.ManifestJson, [.. pending.Info.Labels], pending.Bundle);
        foreach (var m in state.Machines.Where(m => m.Link is not null && pending.Info.Labels.Intersect(m.ToolLabels).Any()))
        {
            try { await m.Link!.SendAsync(new HubToHost { LibrarySnapshot = state.LibraryFor(m) }); }
            catch (RpcException) { /* it gets the snapshot on its next hello */ }
        }
        return new DecideToolRequestResponse();
    }

    private static bool Fits(DirectoryAgentEntry agent, IEnumerable<string> capabilities, bool lendableOnly) =>
        (!lendableOnly || agent.Lendable) && capabilities.All(agent.Capabilities.Contains);
}
