/*
 * Describes four hub-backed tools, with JSON input schemas for a tool-calling host, and runs them
 * as gRPC calls to the hub's desktop gateway. Each HandleAsync call first goes through
 * EnsureSignedInAsync, which reads this machine's id and stored credential from the hub data
 * directory, signs in, and caches the client and bearer token until a minute before expiry. The
 * cached token is then sent as an Authorization header on the chosen request. Results come back as
 * text plus an error flag. Messaging wraps a serialized SendMessageRequest inside a generic remote
 * call and decodes the returned payload as a MessageAck.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Serilog;
using Singular.Hub.Protocol.V1;
using Singular.Protocol.V1;

namespace Singular.Agents.TeamBridge;

/// <summary>
/// The remote-teammate tool surface: find agents across an owner's online machines, borrow a
/// lendable one, drive it as if local, and return the lease.
/// </summary>
public sealed class HubRemoteTools : IDisposable
{
    /// <summary>
    /// These names must match the tools described in ToolDefinitions and the switch cases in
    /// HandleAsync, so a new tool needs an entry in all three places.
    /// </summary>
    public static readonly string[] ToolNames = ["find_agent", "borrow_agent", "message_remote_agent", "release_agent"];

    private readonly string _hubUrl;
    private readonly string _hubDataDir;
    private readonly ILogger _log;
    /// <summary>
    /// Single-permit gate that serializes sign-in, so concurrent tool calls cannot both sign in or
    /// see _client and _token half-updated.
    /// </summary>
    private readonly SemaphoreSlim _signInGate = new(1, 1);
    /// <summary>
    /// Created on the first sign-in and reused by later re-sign-ins; only Dispose closes it.
    /// </summary>
    private GrpcChannel? _channel;
    private HubDesktopGateway.HubDesktopGatewayClient? _client;
    private string? _token;
    /// <summary>
    /// Starts at the default value, but the null _client check still forces the first sign-in.
    /// </summary>
    private DateTimeOffset _tokenExpires;

    public HubRemoteTools(string hubUrl, string hubDataDir, ILogger log)
    {
        _hubUrl = hubUrl;
        _hubDataDir = hubDataDir;
        _log = log;
    }

    /// <summary>
    /// Builds a fresh array on each call. The find and borrow schemas mark nothing as required
    /// because their defaults are filled in by HandleAsync and Capabilities.
    /// </summary>
    public JsonArray ToolDefinitions() => new()
    {
        new JsonObject
        {
            ["name"] = "find_agent",
            ["description"] = "Search the hub phone book for agents across all of your owner's online machines, filtered by capability. Returns machine and agent identifiers usable with message_remote_agent / borrow_agent.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["capabilities"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Required capability tags (default: [\"conversation\"])" },
                    ["lendable_only"] = new JsonObject { ["type"] = "boolean", ["description"] = "Only agents available for borrowing" }
                },
                ["additionalProperties"] = false
            }
        },
        new JsonObject
        {
            ["name"] = "borrow_agent",
            ["description"] = "Reserve a lendable agent on one of your owner's machines for a bounded time. Returns a lease with the lender machine id and agent id; drive it with message_remote_agent and free it with release_agent.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["capabilities"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Required capability tags (default: [\"conversation\"])" },
                    ["lease_seconds"] = new JsonObject { ["type"] = "integer", ["description"] = "Requested lease length (default 1800; clamped hub-side)" }
                },
                ["additionalProperties"] = false
            }
        },
        new JsonObject
        {
            ["name"] = "message_remote_agent",
            ["description"] = "Send a message to an agent on another of your owner's machines (ids from find_agent or borrow_agent). Asynchronous — you get an acceptance ack, not a reply.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["machine_id"] = new JsonObject { ["type"] = "string" },
                    ["agent_id"] = new JsonObject { ["type"] = "string" },
                    ["text"] = new JsonObject { ["type"] = "string" }
                },
                ["required"] = new JsonArray { "machine_id", "agent_id", "text" },
                ["additionalProperties"] = false
            }
        },
        new JsonObject
        {
            ["name"] = "release_agent",
            ["description"] = "Return a borrowed agent's lease when you are done with it.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject { ["lease_id"] = new JsonObject { ["type"] = "string" } },
                ["required"] = new JsonArray { "lease_id" },
                ["additionalProperties"] = false
            }
        }
    };

    /// <summary>Execute a remote tool. Returns (text, isError).</summary>
    public async Task<(string Text, bool IsError)> HandleAsync(string name, JsonObject? args, CancellationToken ct)
    {
        // Sign-in runs before dispatch on the name, so even an unknown tool name needs a paired
        // machine. Sign-in and RPC failures throw out of this method rather than returning an
        // error tuple.
        var client = await EnsureSignedInAsync(ct);
        // _token is read after the gate is released, so it is whatever the most recent sign-in
        // stored.
        var md = new Metadata { { "Authorization", $"Bearer {_token}" } };

        switch (name)
        {
            case "find_agent":
            {
                // Online agents are always required. A missing or null lendable_only means false,
                // and a non-boolean value makes GetValue throw.
                var req = new FindAgentsRequest { OnlineOnly = true, LendableOnly = args?["lendable_only"]?.GetValue<bool>() ?? false };
                req.RequiredCapabilities.AddRange(Capabilities(args));
                var resp = await client.FindAgentsAsync(req, md, cancellationToken: ct);
                var agents = new JsonArray();
                foreach (var found in resp.Agents)
                    agents.Add(new JsonObject
                    {
                        ["machine_id"] = found.MachineId,
                        ["machine_name"] = found.MachineName,
                        ["agent_id"] = found.Agent.AgentId,
                        ["agent_name"] = found.Agent.Name,
                        ["capabilities"] = new JsonArray(found.Agent.Capabilities.Select(c => (JsonNode?)c).ToArray()),
                        ["lendable"] = found.Agent.Lendable
                    });
                return (agents.ToJsonString(), false);
            }

            case "borrow_agent":
            {
                // A missing lease_seconds falls back to 1800 seconds, which is 30 minutes.
                var req = new BorrowAgentRequest { LeaseSeconds = args?["lease_seconds"]?.GetValue<int>() ?? 1800 };
                req.RequiredCapabilities.AddRange(Capabilities(args));
                var resp = await client.BorrowAgentAsync(req, md, cancellationToken: ct);
                // A denial becomes an error result. Any other result case is read as a grant.
                if (resp.ResultCase == BorrowAgentResponse.ResultOneofCase.DeniedReason)
                    return ($"Borrow denied: {resp.DeniedReason}", true);
                var grant = resp.Granted;
                return (new JsonObject
                {
                    ["lease_id"] = grant.LeaseId,
                    ["machine_id"] = grant.LenderMachineId,
                    ["agent_id"] = grant.AgentId,
                    ["agent_name"] = grant.AgentName,
                    ["expires_at"] = grant.ExpiresAt.ToDateTimeOffset().ToString("O")
                }.ToJsonString(), false);
            }

            case "message_remote_agent":
            {
                var machineId = args?["machine_id"]?.GetValue<string>();
                var agentId = args?["agent_id"]?.GetValue<string>();
                var text = args?["text"]?.GetValue<string>();
                // Whitespace-only values count as missing, and the call returns an error without
                // reaching the hub.
                if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(agentId) || string.IsNullOrWhiteSpace(text))
                    return ("message_remote_agent requires machine_id, agent_id, and text", true);

                var send = new SendMessageRequest { AgentId = new AgentIdMessage { Value = agentId }, Text = text };
                // Tags the message so the receiving side can tell it came through this
                // remote-teammate path.
                send.Metadata["origin"] = "remote-teammate";
                // The gateway call is generic: MachineId picks the target machine, Method names
                // the operation as a string, and Payload carries the serialized SendMessageRequest
                // bytes.
                var call = await client.CallAsync(new RemoteCallRequest
                {
                    MachineId = machineId,
                    Method = "SendMessageToAgent",
                    Payload = send.ToByteString()
                }, md, cancellationToken: ct);
                // The reply payload is decoded as a MessageAck, which only confirms the message
                // was accepted; the remote agent's answer is not part of it.
                var ack = MessageAck.Parser.ParseFrom(call.Payload);
                return ($"Delivered to agent {agentId} on machine {machineId} (message {ack.MessageId}). No reply is implied.", false);
            }

            case "release_agent":
            {
                var leaseId = args?["lease_id"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(leaseId))
                    return ("release_agent requires lease_id", true);
                // The response body is ignored. Success is reported whenever the RPC does not
                // throw.
                await client.ReturnLeaseAsync(new ReturnLeaseRequest { LeaseId = leaseId }, md, cancellationToken: ct);
                return ($"Lease {leaseId} returned.", false);
            }

            default:
                // Unknown names return an error result instead of throwing, but only after sign-in
                // has succeeded.
                return ($"unknown remote tool: {name}", true);
        }
    }

    private static IEnumerable<string> Capabilities(JsonObject? args)
    {
        // A non-empty array keeps its non-empty strings; a missing, non-array or empty value gives
        // ["conversation"]. An array such as [""] filters down to nothing rather than to the
        // default. The sequence is lazy, so a non-string item throws when AddRange enumerates it.
        if (args?["capabilities"] is JsonArray arr && arr.Count > 0)
            return arr.Select(n => n?.GetValue<string>() ?? "").Where(s => s.Length > 0);
        return new[] { "conversation" };
    }

    /// <summary>Open the channel and (re-)sign-in as this machine whenever the token lapsed.</summary>
    private async Task<HubDesktopGateway.HubDesktopGatewayClient> EnsureSignedInAsync(CancellationToken ct)
    {
        await _signInGate.WaitAsync(ct);
        try
        {
            // Renews one minute early. For example, a token expiring at 12:00 is reused until
            // 11:59, and the next call after that signs in again.
            if (_client is not null && DateTimeOffset.UtcNow < _tokenExpires - TimeSpan.FromMinutes(1))
                return _client;

            var machineIdPath = Path.Combine(_hubDataDir, "machine.id");
            var credPath = Path.Combine(_hubDataDir, "hub-credential.json");
            // Both pairing files must exist, or every tool call fails with this exception.
            if (!File.Exists(machineIdPath) || !File.Exists(credPath))
                throw new InvalidOperationException("this machine is not paired with the hub");

            var machineId = File.ReadAllText(machineIdPath).Trim();
            var stored = JsonDocument.Parse(File.ReadAllText(credPath)).RootElement;
            // The credential file must have a top-level "Credential" property, or GetProperty
            // throws. A JSON null there makes GetString return null, which reaches the exception
            // below.
            stored = stored.GetProperty("Credential");
            var credential = stored.GetString() ?? throw new InvalidOperationException("stored hub credential is unreadable");

            _channel ??= GrpcChannel.ForAddress(_hubUrl);
            var client = new HubDesktopGateway.HubDesktopGatewayClient(_channel);
            // Sign-in carries no bearer header; it authenticates with the machine id and stored
            // credential alone.
            var signIn = await client.SignInMachineAsync(new SignInMachineRequest { MachineId = machineId, Credential = credential }, cancellationToken: ct);
            _token = signIn.Token;
            _tokenExpires = signIn.ExpiresAt.ToDateTimeOffset();
            // The client is stored only after sign-in succeeds, so a failed attempt leaves the
            // earlier client and token in place.
            _client = client;
            _log.Information("Remote tools signed in to {HubUrl} as machine {MachineId}", _hubUrl, machineId);
            return client;
        }
        finally
        {
            // Released in finally so a failed sign-in does not block later callers.
            _signInGate.Release();
        }
    }

    public void Dispose() => _channel?.Dispose();
}
