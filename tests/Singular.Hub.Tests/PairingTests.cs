/*
 * Exercises each way a host pairs with the hub and what both sides keep afterwards. The cases are
 * pairing by join code, recovering from a corrupt credential file, retrying a wrong code,
 * approving or rejecting join requests through the desktop Approvals view model, and dropping a
 * credential the hub refuses. Each test starts its own hub and host and waits on host log lines.
 * It then compares the credential the hub recorded for the machine with the one stored in the
 * host's data dir.
 */
using System.Reactive.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Singular.Desktop.Services;
using Singular.Desktop.ViewModels;

namespace Singular.Hub.Tests;

/// <summary>A host pairs with the stand-in hub by join code or by join request, and holds its link.</summary>
public class PairingTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task JoinCode_PairsTheMachineAndKeepsTheCredentialInTheDataDir()
    {
        await using var hub = await TestHub.StartAsync();
        await using var host = TestHost.Start("alpha", ["--hub-url", hub.Url, "--hub-join-code", TestHub.JoinCode]);

        await host.WaitForLineAsync("Hub link up", Wait);

        // The hub keys machines by the host's machine id in string form.
        var machine = hub.State.FindMachine(host.MachineId.ToString());
        Assert.NotNull(machine);
        // Pairing is complete only when both sides hold the same credential string.
        Assert.Equal(machine.Credential, host.StoredCredential());
    }

    [Fact]
    public async Task TornCredentialFile_IsSetAsideAndTheJoinCodePairsAgain()
    {
        await using var hub = await TestHub.StartAsync();
        // The credential file is seeded with truncated JSON; the host must set it aside rather
        // than stop, and then pair again by code.
        await using var host = TestHost.Start("torn", ["--hub-url", hub.Url, "--hub-join-code", TestHub.JoinCode],
            dir => File.WriteAllText(Path.Combine(dir, "hub-credential.json"), "{\"HubUrl\":\"htt"));

        await host.WaitForLineAsync("Hub link up", Wait);

        Assert.Equal(hub.State.FindMachine(host.MachineId.ToString())!.Credential, host.StoredCredential());
    }

    [Fact]
    public async Task WrongJoinCode_IsLoggedAndRetried()
    {
        await using var hub = await TestHub.StartAsync();
        await using var host = TestHost.Start("alpha", ["--hub-url", hub.Url, "--hub-join-code", "NOT-THE-CODE"]);

        // The first try and the one after the 5 s backoff.
        await host.WaitForLineAsync("invalid join code", Wait, count: 2);

        // A refused code leaves nothing stored on either side.
        Assert.Null(host.StoredCredential());
        Assert.Empty(hub.State.Machines);
    }

    [Fact]
    public async Task JoinRequest_ShowsInApprovals_ApprovingPairs_RejectingStops()
    {
        await using var hub = await TestHub.StartAsync();
        // With no join code, --hub-join-under makes each host send a join request and log a
        // fingerprint for the operator to compare.
        await using var approved = TestHost.Start("approved", ["--hub-url", hub.Url, "--hub-join-under", "lab"]);
        await using var rejected = TestHost.Start("rejected", ["--hub-url", hub.Url, "--hub-join-under", "lab"]);
        // Fingerprint pulls the code out of the log line, which tells the two requests apart in
        // the approvals list.
        var approvedPrint = Fingerprint(await approved.WaitForLineAsync("check the fingerprint is", Wait));
        var rejectedPrint = Fingerprint(await rejected.WaitForLineAsync("check the fingerprint is", Wait));

        using var access = new HubAccess();
        await access.SignInAsync(hub.Url, TestHub.Email, TestHub.Password, CancellationToken.None);
        // The view model is built with null as its first argument; RefreshAsync loads the pending
        // requests from the hub.
        var approvals = new ApprovalsViewModel(null, access);
        await approvals.RefreshAsync();
        Assert.Equal(2, approvals.PendingCount);

        await approvals.Requests.Single(r => r.Fingerprint == approvedPrint).ApproveCommand.Execute();
        await approvals.Requests.Single(r => r.Fingerprint == rejectedPrint).RejectCommand.Execute();
        // Both decisions have removed their requests from the list.
        Assert.Empty(approvals.Requests);

        await approved.WaitForLineAsync("Hub link up", Wait);
        Assert.Equal(hub.State.FindMachine(approved.MachineId.ToString())!.Credential, approved.StoredCredential());
        await rejected.WaitForLineAsync("ended as rejected", Wait);
        Assert.Null(rejected.StoredCredential());
        Assert.Null(hub.State.FindMachine(rejected.MachineId.ToString()));
    }

    [Fact]
    public async Task RefusedCredential_StopsTheLinkAndDropsTheCredential()
    {
        await using var hub = await TestHub.StartAsync();
        // No join code is given, so the host has only the seeded machine id and a credential the
        // hub never issued.
        await using var host = TestHost.Start("stale", ["--hub-url", hub.Url], dir =>
        {
            File.WriteAllText(Path.Combine(dir, "machine.id"), Guid.NewGuid().ToString());
            File.WriteAllText(Path.Combine(dir, "hub-credential.json"),
                JsonSerializer.Serialize(new { HubUrl = hub.Url, Credential = "never-issued" }));
        });

        await host.WaitForLineAsync("Hub rejected credential", Wait);
        // Past the first backoff: no second try.
        await Task.Delay(TimeSpan.FromSeconds(7));

        // Exactly one rejection line and no link-down line show the host stopped after the first
        // refusal instead of retrying.
        Assert.Single(host.Lines, l => l.Contains("Hub rejected credential"));
        Assert.DoesNotContain(host.Lines, l => l.Contains("Hub link down"));
        Assert.Null(host.StoredCredential());
    }

    /// <summary>
    /// Matches four groups of four uppercase hex digits joined by dashes; Value is empty when the
    /// line holds no match.
    /// </summary>
    private static string Fingerprint(string line) =>
        Regex.Match(line, "[0-9A-F]{4}(-[0-9A-F]{4}){3}").Value;
}
