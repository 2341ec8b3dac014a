// Example (not a stand-in): signs in to a hub with HubSession and drives an agent on one of the
// account's machines with RemoteAgentRuntime — spawn, start, send a message, read its events, remove.
//   dotnet run --project stubs/remote-example -- --hub-url URL --email E --password P --machine NAME-OR-ID [--text T]
using Grpc.Core;
using Singular.Contracts;
using Singular.Hub.Protocol.V1;
using Singular.Runtime.Remote;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
string Arg(string name, string? fallback = null) =>
    options.GetValueOrDefault(name) ?? fallback ?? throw new ArgumentException($"--{name} is required");

using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
var ct = timeout.Token;

HubSession signedIn;
try { signedIn = await HubSession.SignInAsync(Arg("hub-url"), Arg("email"), Arg("password"), ct); }
catch (RpcException ex)
{
    Console.Error.WriteLine($"Sign-in failed: {ex.Status.Detail}");
    return 1;
}
using var session = signedIn;
Console.WriteLine($"Signed in; the session ends at {session.ExpiresAt:u}");

// The machine by id or by its display name.
var machines = await session.Client.ListMachinesAsync(new ListMachinesRequest(), session.AuthHeaders, cancellationToken: ct);
var wanted = Arg("machine");
var machine = machines.Machines.FirstOrDefault(m => m.MachineId == wanted || m.DisplayName == wanted);
if (machine is null)
{
    Console.Error.WriteLine($"No machine {wanted} on this hub");
    return 1;
}
Console.WriteLine($"Machine {machine.DisplayName} ({machine.MachineId}) online={machine.Online} agents={machine.AgentCount}");

await using var runtime = new RemoteAgentRuntime(session, Guid.Parse(machine.MachineId));
var agent = await runtime.SpawnAsync(AgentDefinition.Create("remote-example", "claude.code"), ct);
Console.WriteLine($"Spawned agent {agent.Id.Value} ({agent.AgentType})");

var turnDone = new TaskCompletionSource<AgentEventPayload.TurnCompleted>(TaskCreationOptions.RunContinuationsAsynchronously);
using var printing = agent.Events.Subscribe(e =>
{
    switch (e.Payload)
    {
        case AgentEventPayload.MessageChunk chunk: Console.Write(chunk.Text); break;
        case AgentEventPayload.TurnCompleted done: turnDone.TrySetResult(done); break;
        default: Console.WriteLine($"[{e.Payload.GetType().Name}] {e.Payload}"); break;
    }
});

await agent.StartAsync(ct);
Console.WriteLine($"Started; status {agent.Status}");
await agent.SendAsync(new AgentInput(Arg("text", "Hello from another machine")), ct);
var turn = await turnDone.Task.WaitAsync(ct);
Console.WriteLine();
Console.WriteLine($"Turn completed ok={turn.Ok}; tokens in/out: " +
    string.Join(", ", turn.Usage?.Models.Select(m => $"{m.Model} {m.InputTokens}/{m.OutputTokens}") ?? []));

await agent.StopAsync(ct);
await runtime.RemoveAsync(agent.Id, ct);
Console.WriteLine($"Removed agent {agent.Id.Value}");
return 0;
