/*
 * Runs tool publishing, label-based tool delivery, a team that spans both machines, and agent
 * lending over the shared paired fixture. Publishing launches a separate host process with
 * --publish-tool against a data dir. The test waits for that process to block on approval, decides
 * the request through the desktop Approvals view model and checks its exit code. Delivery and
 * lending are then observed in the hub's HubState and in the lender's files. Agent turns go
 * through AgentTurns.ReplyAsync on a host's gRPC port, with prompts whose tool lines the model
 * server turns into tool calls. Temp folders made by Folder are deleted in Dispose.
 */
using System.Reactive.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Net.Client;
using Singular.Desktop.Services;
using Singular.Desktop.ViewModels;
using Singular.Hub.Protocol.V1;
using Singular.Protocol.V1;

namespace Singular.Hub.Tests;

/// <summary>
/// Through the hub between the paired host and the lender: tools published with --publish-tool and
/// approved on the Approvals page reach the hosts whose labels fit, a team spans both machines, and
/// an agent borrows one of the lender's. The agents' tool calls come from `tool: NAME JSON` lines
/// that the stand-in model turns into calls the claude CLI makes on the TeamBridge.
/// </summary>
[Collection("paired")]
public class ToolAndLendingTests(PairedMachine paired) : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Every temp folder this instance creates; Dispose deletes them all.
    /// </summary>
    private readonly List<string> _folders = [];

    /// <summary>
    /// An mcp tool labelled dev-tools that requires the sh program; of the two hosts, only the
    /// lender wears that label.
    /// </summary>
    private const string McpTool = """
        { "slug": "probe-mcp", "version": "1.0.0", "name": "Probe MCP", "kind": "mcp", "labels": ["dev-tools"],
          "requires": { "exec": ["sh"] }, "mcp": { "server": "probe-mcp", "command": "sh", "args": ["-c", "cat"] } }
        """;

    /// <summary>
    /// A skill tool with the same label; its files are supplied separately by ToolDir.
    /// </summary>
    private const string SkillTool = """{ "slug": "notes-skill", "version": "1.0.0", "name": "Notes skill", "kind": "skill", "labels": ["dev-tools"] }""";

    [Fact]
    public async Task PublishTool_ApprovedOnTheApprovalsPage_ExitsZero_AndAToolTheHubHasExitsZeroAtOnce()
    {
        // The fmt label fits neither host, so this test checks publishing only.
        var dir = ToolDir("""{ "slug": "fmt-check", "version": "1.0.0", "name": "Format check", "kind": "profile", "labels": ["fmt"] }""");

        // Publishing from the paired host's data dir lets the process find that host's stored
        // credential.
        await using (var offer = Publish(paired.Host.DataDir, dir))
        {
            await offer.WaitForLineAsync("Waiting for approval", Wait);
            await DecideAsync("Format check", approve: true);
            // Exit code 0 means published or already present; 2 covers rejection, an invalid
            // folder and an unpaired data dir.
            Assert.Equal(0, await offer.ExitCodeAsync(Wait));
            Assert.Contains(offer.Lines, l => l.Contains("fmt-check 1.0.0 is in the library"));
        }

        // The same folder again is already in the library, so this run exits 0 with no approval
        // step.
        await using var again = Publish(paired.Host.DataDir, dir);
        Assert.Equal(0, await again.ExitCodeAsync(Wait));
        Assert.Contains(again.Lines, l => l.Contains("fmt-check 1.0.0 is already in the library"));
    }

    [Fact]
    public async Task PublishTool_Rejected_InvalidFolder_OrUnpaired_ExitsTwoWithTheReason()
    {
        await using (var offer = Publish(paired.Host.DataDir, ToolDir("""{ "slug": "refused", "version": "1.0.0", "name": "Refused", "kind": "profile" }""")))
        {
            await offer.WaitForLineAsync("Waiting for approval", Wait);
            await DecideAsync("Refused", approve: false);
            Assert.Equal(2, await offer.ExitCodeAsync(Wait));
            Assert.Contains(offer.Lines, l => l.Contains("refused 1.0.0 was rejected"));
        }

        // The slug check fails on the manifest before any request is sent, and the reason is
        // printed.
        await using (var invalid = Publish(paired.Host.DataDir, ToolDir("""{ "slug": "Not A Slug" }""")))
        {
            Assert.Equal(2, await invalid.ExitCodeAsync(Wait));
            Assert.Contains(invalid.Lines, l => l.Contains("is not a publishable tool: slug 'Not A Slug' must be kebab-case"));
        }

        // A fresh empty data dir holds no credential, so the process reports that the machine is
        // not paired.
        var unpairedDir = Folder();
        await using var unpaired = Publish(unpairedDir, ToolDir("""{ "slug": "never-sent", "version": "1.0.0", "name": "Never sent", "kind": "profile" }"""));
        Assert.Equal(2, await unpaired.ExitCodeAsync(Wait));
        Assert.Contains(unpaired.Lines, l => l.Contains("This machine is not paired with"));
    }

    [Fact]
    public async Task ApprovedTools_ReachTheHostWhoseLabelsFit_AndANewAgentThereGetsThem()
    {
        await PublishApprovedAsync(ToolDir(McpTool), "Probe MCP");
        await PublishApprovedAsync(ToolDir(SkillTool, ("skills/notes/SKILL.md", "---\nname: notes\ndescription: keep notes\n---\nWrite notes.\n")), "Notes skill");

        // Only the lender wears dev-tools, so it reports both tools as applied, while the paired
        // host never gets a tools folder.
        var state = await LibraryStateAsync(paired.Lender, "probe-mcp", "notes-skill");
        Assert.All(state.Tools.Where(t => t.Slug is "probe-mcp" or "notes-skill"), t => Assert.True(t.Applied, t.Reason));
        Assert.True(File.Exists(Path.Combine(paired.Lender.DataDir, "tools", "applied.json")));
        Assert.False(Directory.Exists(Path.Combine(paired.Host.DataDir, "tools")));

        // An agent created after the tools are applied gets an MCP config with the tool's server
        // next to singular-team, plus its own copy of the skill files.
        var agent = await CreateAgentAsync(paired.Lender, "tool-user");
        var agentDir = Path.Combine(paired.Lender.DataDir, "agents", agent.Value);
        var servers = JsonDocument.Parse(File.ReadAllText(Path.Combine(agentDir, "singular-mcp.json"))).RootElement.GetProperty("mcpServers");
        Assert.Equal("sh", servers.GetProperty("probe-mcp").GetProperty("command").GetString());
        Assert.True(servers.TryGetProperty("singular-team", out _));
        Assert.True(File.Exists(Path.Combine(agentDir, "tools", "notes-skill", "skills", "notes", "SKILL.md")));
    }

    [Fact]
    public async Task ATool_WhoseRequiredProgramIsMissing_IsReportedNotApplied()
    {
        // Renames the mcp tool and makes it require a program that is not installed; the lender
        // must report the tool with a reason instead of applying it.
        await PublishApprovedAsync(ToolDir(McpTool.Replace("probe-mcp", "needs-prog").Replace("Probe MCP", "Needs a program")
            .Replace("\"exec\": [\"sh\"]", "\"exec\": [\"no-such-program-xyz\"]")), "Needs a program");

        var state = await LibraryStateAsync(paired.Lender, "needs-prog");

        var missing = state.Tools.Single(t => t.Slug == "needs-prog");
        Assert.False(missing.Applied);
        Assert.Equal("no-such-program-xyz is not on PATH", missing.Reason);
    }

    [Fact]
    public async Task ATeamAcrossTwoHosts_QuestionTaskAndResultCrossTheHub()
    {
        // The lead gets the coordinator role through its config; each host creates its own
        // relay-crew team.
        var lead = await CreateAgentAsync(paired.Host, "lead", "relay-crew", "coordinator");
        var worker = await CreateAgentAsync(paired.Lender, "worker", "relay-crew");
        // Each machine's directory reaches the hub with its next heartbeat.
        await InDirectoryAsync(paired.Host, lead);
        await InDirectoryAsync(paired.Lender, worker);

        // Listing and a direct send across machines: RemoteTests.TeamBus_WithAHub_ListsAndReachesTeammatesOnAnotherMachine.
        Assert.StartsWith("The tool said: Question routed to the coordinator",
            await TurnAsync(paired.Lender, worker, "Ask.\ntool: ask_coordinator {\"question\":\"may I merge?\"}"));
        // The question reaches the lead's conversation on the other machine under this prefix.
        await PushedAsync(paired.Host, lead, "[team-question from \"worker\" to you as coordinator] may I merge?");

        var delegated = await TurnAsync(paired.Host, lead, "Delegate.\ntool: delegate_task {\"to_agent\":\"worker\",\"task\":\"run the tests\"}");
        // Pulls the 36-character task id out of the delegation reply; the worker's pushed task and
        // its report must both carry the same id.
        var taskId = Regex.Match(delegated, "Task ([0-9a-f-]{36}) delegated to \"worker\"").Groups[1].Value;
        await PushedAsync(paired.Lender, worker, $"[task from coordinator \"lead\" — task {taskId}] run the tests");
        Assert.StartsWith($"The tool said: Result for task {taskId} delivered to the coordinator",
            await TurnAsync(paired.Lender, worker, $"Report.\ntool: report_result {{\"task_id\":\"{taskId}\",\"result\":\"all green\"}}"));
        await PushedAsync(paired.Host, lead, $"[task-result from \"worker\" — task {taskId}] all green");
    }

    [Fact]
    public async Task AnAgent_FindsBorrowsMessagesAndReleasesALentAgent()
    {
        var borrower = await CreateAgentAsync(paired.Host, "borrower");
        var lent = await CreateAgentAsync(paired.Lender, "lendable");
        await InDirectoryAsync(paired.Lender, lent);

        // find_agent with lendable_only lists the lent agent in its JSON reply.
        Assert.Contains($"\"agent_id\":\"{lent.Value}\"", await TurnAsync(paired.Host, borrower, "Find.\ntool: find_agent {\"lendable_only\":true}"));
        var granted = await TurnAsync(paired.Host, borrower, "Borrow.\ntool: borrow_agent {\"lease_seconds\":120}");
        // The reply is "The tool said: " followed by JSON; slicing off that prefix leaves the
        // lease object.
        var lease = JsonDocument.Parse(granted["The tool said: ".Length..]).RootElement;
        var (leaseId, machineId, agentId) = (lease.GetProperty("lease_id").GetString(), lease.GetProperty("machine_id").GetString(), lease.GetProperty("agent_id").GetString()!);
        // The lease must name the lender, the only machine started with --lend-agents.
        Assert.Equal(paired.Lender.MachineId.ToString(), machineId);

        Assert.StartsWith($"The tool said: Delivered to agent {agentId}", await TurnAsync(paired.Host, borrower,
            $"Message.\ntool: message_remote_agent {{\"machine_id\":\"{machineId}\",\"agent_id\":\"{agentId}\",\"text\":\"please lint\"}}"));
        // The message must show up in the lent agent's conversation on the lender.
        await PushedAsync(paired.Lender, new AgentIdMessage { Value = agentId }, "please lint");
        Assert.Equal($"The tool said: Lease {leaseId} returned.", await TurnAsync(paired.Host, borrower, $"Release.\ntool: release_agent {{\"lease_id\":\"{leaseId}\"}}"));
        // Releasing removes the lease from the hub's state.
        Assert.False(paired.Hub.State.Leases.ContainsKey(leaseId!));
    }

    [Fact]
    public async Task AHostWithoutLendAgents_RefusesTheLease()
    {
        // The paired host was started without --lend-agents.
        var agent = await CreateAgentAsync(paired.Host, "not-lent");

        // Sends GrantLease straight down the hub's link to the host, then parses the answer as a
        // LeaseGrantDecision.
        var answer = await paired.Hub.State.RequireLink(paired.Host.MachineId.ToString()).CallOkAsync("GrantLease",
            new GrantLeasePayload { LeaseId = Guid.NewGuid().ToString(), AgentId = agent.Value }.ToByteString(), CancellationToken.None);

        var decision = LeaseGrantDecision.Parser.ParseFrom(answer);
        Assert.False(decision.Granted);
        Assert.Equal("this machine does not lend agents", decision.Reason);
    }

    private string Folder()
    {
        // The folder is recorded before it is returned, so Dispose removes it even if the test
        // fails later.
        _folders.Add(Directory.CreateTempSubdirectory("singular-hub-test-").FullName);
        return _folders[^1];
    }

    public void Dispose()
    {
        foreach (var folder in _folders) Directory.Delete(folder, recursive: true);
    }

    /// <summary>A folder holding this tool.json and these files.</summary>
    private string ToolDir(string manifest, params (string Path, string Text)[] files)
    {
        var dir = Folder();
        File.WriteAllText(Path.Combine(dir, "tool.json"), manifest);
        foreach (var (path, text) in files)
        {
            // Creates parent directories for nested paths such as skills/notes/SKILL.md.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllText(Path.Combine(dir, path), text);
        }
        return dir;
    }

    /// <summary>`Singular.Host --data-dir DIR --hub-url URL --publish-tool TOOL`, its logs kept in DIR.</summary>
    private ChildProcess Publish(string dataDir, string toolDir) =>
        ChildProcess.Start("Singular.Host.dll", ["--data-dir", dataDir, "--hub-url", paired.Hub.Url, "--publish-tool", toolDir],
            new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = dataDir }, dataDir);

    private async Task PublishApprovedAsync(string toolDir, string name)
    {
        // Publishes from the paired host's data dir, waits for the request, approves it by name
        // and requires exit code 0.
        await using var offer = Publish(paired.Host.DataDir, toolDir);
        await offer.WaitForLineAsync("Waiting for approval", Wait);
        await DecideAsync(name, approve: true);
        Assert.Equal(0, await offer.ExitCodeAsync(Wait));
    }

    /// <summary>Signs in as the desktop's Settings does and decides the tool request on the Approvals page.</summary>
    private async Task DecideAsync(string toolName, bool approve)
    {
        using var access = new HubAccess();
        await access.SignInAsync(paired.Hub.Url, TestHub.Email, TestHub.Password, CancellationToken.None);
        var approvals = new ApprovalsViewModel(null, access);
        // The Approvals list is refreshed until a request with this name appears.
        var request = await TestHost.EventuallyAsync(async () =>
        {
            await approvals.RefreshAsync();
            return approvals.Requests.FirstOrDefault(r => r.Request.Name == toolName);
        }, Wait, $"the tool request {toolName}");
        await (approve ? request.ApproveCommand : request.RejectCommand).Execute();
        // Once decided, the request leaves the view model's list.
        Assert.DoesNotContain(request, approvals.Requests);
    }

    /// <summary>The host's library report to the hub, once it names these tools.</summary>
    private Task<LibraryState> LibraryStateAsync(TestHost host, params string[] slugs) =>
        TestHost.EventuallyAsync(() => Task.FromResult(paired.Hub.State.FindMachine(host.MachineId.ToString())!.LibraryState is { } state
            && slugs.All(s => state.Tools.Any(t => t.Slug == s)) ? state : null), Wait, $"library state with {string.Join(", ", slugs)}");

    /// <summary>
    /// The caller owns the returned channel and disposes it.
    /// </summary>
    private static Orchestration.OrchestrationClient Client(TestHost host, out GrpcChannel channel)
    {
        channel = GrpcChannel.ForAddress($"http://localhost:{host.Port}");
        return new Orchestration.OrchestrationClient(channel);
    }

    /// <summary>A started agent, in the named team (made here) with the role given.</summary>
    private static async Task<AgentIdMessage> CreateAgentAsync(TestHost host, string name, string? team = null, string? role = null)
    {
        var client = Client(host, out var channel);
        using var _ = channel;
        // The role travels as a role field in the definition's config struct; without a role the
        // struct stays empty.
        var config = new Struct();
        if (role is not null) config.Fields["role"] = Value.ForString(role);
        var definition = new AgentDefinitionProto { Name = name, AgentType = "claude.code", Config = config };
        // Each call creates a new team with that name on the given host.
        if (team is not null) definition.TeamId = (await client.CreateTeamAsync(new CreateTeamRequest { Name = team })).Team.Id;
        var agent = (await client.CreateAgentAsync(new CreateAgentRequest { Definition = definition })).Agent.Id;
        // The agent is started so it can take a turn right away.
        await client.StartAgentAsync(new StartAgentRequest { Id = agent });
        return agent;
    }

    /// <summary>Waits until the machine's directory at the hub lists the agent as live.</summary>
    private Task InDirectoryAsync(TestHost host, AgentIdMessage agent) =>
        TestHost.EventuallyAsync(() => Task.FromResult(paired.Hub.State.FindMachine(host.MachineId.ToString())!.Directory.Agents
            .FirstOrDefault(a => a.AgentId == agent.Value && a.Capabilities.Contains("conversation"))), Wait, $"agent {agent.Value} in the hub's directory");

    /// <summary>Waits until the host has pushed the agent's answer to a message holding this text.</summary>
    private Task PushedAsync(TestHost host, AgentIdMessage agent, string text) =>
        TestHost.EventuallyAsync(() => Task.FromResult(paired.Hub.State.FindMachine(host.MachineId.ToString())!.Conversations
            .FirstOrDefault(c => c.AgentId == agent.Value && c.Role != "user" && c.Text.Contains(text))), Wait, $"'{text}' answered by {agent.Value}");

    /// <summary>
    /// Opens a channel for one turn, returns the reply text and disposes the channel afterwards.
    /// </summary>
    private static async Task<string> TurnAsync(TestHost host, AgentIdMessage agent, string text)
    {
        var client = Client(host, out var channel);
        using var _ = channel;
        return await AgentTurns.ReplyAsync(client, agent, text, Wait);
    }
}
