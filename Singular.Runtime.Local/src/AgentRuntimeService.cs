using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Singular.Contracts;
using Singular.Protocol;
using Singular.Protocol.V1;

namespace Singular.Runtime.Local;

/// <summary>
/// The agent socket's service. A launched agent opens one Connect call, sends a Hello carrying its
/// launch token first, then its events; the host writes commands back on the same call. The call
/// is refused unless the registry expects that agent with that token.
/// </summary>
public sealed class AgentRuntimeService : AgentRuntime.AgentRuntimeBase
{
    private readonly AgentConnectionRegistry _registry;
    private readonly ILogger<AgentRuntimeService> _log;
    private readonly IHostApplicationLifetime _lifetime;

    public AgentRuntimeService(AgentConnectionRegistry registry, ILogger<AgentRuntimeService> log, IHostApplicationLifetime lifetime)
    {
        _registry = registry;
        _log = log;
        _lifetime = lifetime;
    }

    public override async Task Connect(
        IAsyncStreamReader<AgentEventProto> requestStream,
        IServerStreamWriter<HostCommand> responseStream,
        ServerCallContext context)
    {
        // The call ends when the host stops, so an open agent call doesn't hold up its shutdown.
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _lifetime.ApplicationStopping);
        var ct = stopping.Token;
        if (!await requestStream.MoveNext(ct).ConfigureAwait(false))
            return;

        var first = requestStream.Current;
        if (first.PayloadCase != AgentEventProto.PayloadOneofCase.Hello)
            throw new RpcException(new Status(StatusCode.InvalidArgument, "the first event must be a Hello"));
        AgentEvent hello;
        try
        {
            hello = first.ToDomain();
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or NullReferenceException)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "the Hello must carry an event id, agent id and timestamp"));
        }

        var session = new AgentSession(hello, responseStream);
        switch (_registry.Claim(hello.AgentId, first.Hello.LaunchToken, session))
        {
            case ConnectionClaim.NotExpected:
                _log.LogWarning("Agent {AgentId} connected but was not expected", hello.AgentId);
                throw new RpcException(new Status(StatusCode.FailedPrecondition, $"agent {hello.AgentId} is not expected"));
            case ConnectionClaim.WrongToken:
                _log.LogWarning("Agent {AgentId} presented a wrong launch token", hello.AgentId);
                throw new RpcException(new Status(StatusCode.PermissionDenied, "launch token refused"));
        }

        _log.LogInformation("Agent {AgentId} connected", hello.AgentId);
        try
        {
            await session.Subscribed.WaitAsync(ct).ConfigureAwait(false);
            while (await requestStream.MoveNext(ct).ConfigureAwait(false))
                session.Publish(requestStream.Current.ToDomain());
            session.Complete();
        }
        catch (OperationCanceledException) when (_lifetime.ApplicationStopping.IsCancellationRequested)
        {
            session.Complete();
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Agent {AgentId} session ended", hello.AgentId);
            session.Fail(ex);
        }
    }
}
