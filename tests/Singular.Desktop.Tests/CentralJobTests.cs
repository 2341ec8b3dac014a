/*
 * Drives Central through the shell's own controls. Each test starts its own Central server on a
 * free local port, opens the shell window and signs in by typing into the Settings pane's boxes.
 * It then checks what the pane or the Approvals page shows. A separate CentralAccess session,
 * signed in to the same server, changes requests behind the shell's back. This lets the tests see
 * how the shell reports requests that are already decided and how Refresh picks up changes. All
 * tests share one app-wide shell window, so the helpers work on whatever state the previous test
 * left.
 */
using Avalonia.Controls;
using Microsoft.AspNetCore.Builder;
using Singular.Desktop.Services;
using Singular.Desktop.ViewModels;
using Singular.Desktop.Views;
using Singular.Stubs.Central;
using static Singular.Desktop.Tests.Desktop;

namespace Singular.Desktop.Tests;

/// <summary>
/// Central through the shell: the Settings pane (sign-in, the org summary and tree, Refresh, sign-out)
/// and Central's hub-join requests on the Approvals page, against the stand-in Central in this process
/// with the org its appsettings.json ships. Each test ends signed out, on the Dashboard.
/// </summary>
public partial class DesktopJobTests
{
    /// <summary>
    /// The one account the server's shipped org accepts; tests sign in with it through the pane and
    /// through CentralAccess alike.
    /// </summary>
    private const string CentralEmail = "owner@example.com";
    private const string CentralPassword = "change-me";

    /// <summary>
    /// Builds and starts the server in this process on a port free at the time of the call, with
    /// default logging lowered to Warning. Extra arguments are appended after the fixed ones; E3
    /// uses them to start a server whose account is unconfirmed. The caller owns the returned app
    /// and disposes it with await using.
    /// </summary>
    private static async Task<(WebApplication App, string Url)> StartCentral(params string[] args)
    {
        var url = $"http://localhost:{ChildProcess.FreePort()}";
        var app = CentralServer.Build(["--urls", url, "--Logging:LogLevel:Default", "Warning", .. args]);
        await app.StartAsync();
        return (app, url);
    }

    /// <summary>
    /// Opens Settings and returns the panel whose DataContext is the CentralViewModel. Nested
    /// panels inherit that DataContext, so several can match and First takes one of them.
    /// </summary>
    private static async Task<StackPanel> CentralPane(MainWindow window)
    {
        Click(ButtonWithTip(window, "Settings"));
        await Until(() => All<SettingsView>(window).Any(), what: "settings");
        return All<StackPanel>(All<SettingsView>(window).Single()).First(p => p.DataContext is CentralViewModel);
    }

    /// <summary>
    /// Signs out first if an earlier sign-in is still active, since the Sign in button is only
    /// there when signed out. Returns after either outcome; callers assert on Status to tell
    /// success from failure.
    /// </summary>
    private static async Task<CentralViewModel> SignInToCentral(MainWindow window, string url, string password)
    {
        var pane = await CentralPane(window);
        var vm = (CentralViewModel)pane.DataContext!;
        if (vm.IsSignedIn) Click(ButtonWith(pane, "Sign out"));
        var before = vm.Status;
        Box(pane, "Central URL (e.g. http://localhost:8090)").Text = url;
        Box(pane, "Central account email").Text = CentralEmail;
        Box(pane, "Central password").Text = password;
        // Waits instead of clicking at once, so the typed text has reached the view model and
        // enabled the button.
        await Until(() => ButtonWith(pane, "Sign in").IsEffectivelyEnabled, what: "sign-in enabled");
        Click(ButtonWith(pane, "Sign in"));
        // Waits for Status to differ from its value before the click and to have left the
        // in-progress text. If the answer were the same text as the previous Status, this wait
        // would not end.
        await Until(() => vm.Status != before && vm.Status != "Signing in…", what: "sign-in answer");
        return vm;
    }

    private static async Task SignOutOfCentral(MainWindow window)
    {
        // Signs out and returns to the Dashboard, the page later tests expect the shell to start
        // from.
        Click(ButtonWith(await CentralPane(window), "Sign out"));
        Click(ButtonWithTip(window, "Dashboard"));
    }

    /// <summary>The tree's visible rows, each as its texts: kind, name, reachability, detail.</summary>
    private static List<string> TreeRows(Control pane) =>
        All<TreeViewItem>(pane).Where(i => i.IsEffectivelyVisible).Select(i => string.Join(" ",
            All<TextBlock>(i).Where(t => t.DataContext == i.DataContext).Select(t => t.Text))).ToList();

    /// <summary>
    /// Finds the button with the given caption on the row for the named join request. Single throws
    /// if that row is missing or listed twice, so a row must be looked up before it is removed.
    /// </summary>
    private static Button RowButton(ApprovalsView view, string name, string content) =>
        All<Button>(view).Single(b => b.Content as string == content && b.DataContext is JoinRequestViewModel { Name: var n } && n == name);

    /// <summary>Signed in to Central, on the Approvals page with Central's three requests listed.</summary>
    private static async Task<(MainWindow Window, MainWindowViewModel Vm, ApprovalsView View)> CentralApprovals(string url)
    {
        var (window, vm) = await OpenShell();
        await SignInToCentral(window, url, CentralPassword);
        Click(ButtonWithTip(window, "Approvals"));
        // Waits for the view and for all three requests, because the page can appear before the
        // request list has loaded.
        await Until(() => All<ApprovalsView>(window).Any() && vm.Approvals!.Requests.Count == 3, what: "requests");
        return (window, vm, All<ApprovalsView>(window).Single());
    }

    [Fact]
    public Task E3_central_sign_in_shows_a_wrong_password_and_an_unconfirmed_email() => Run(async () =>
    {
        var (central, url) = await StartCentral();
        // A second server whose configuration marks the account's email as unconfirmed, so one
        // test covers both refusals.
        var (unconfirmed, unconfirmedUrl) = await StartCentral("--Central:EmailConfirmed", "false");
        await using var _ = central;
        await using var __ = unconfirmed;
        var (window, _) = await OpenShell();

        // A wrong password against the normal server.
        var vm = await SignInToCentral(window, url, "wrong");
        Assert.Equal("Sign-in failed: Email or password is wrong, or the account is locked", vm.Status);
        vm = await SignInToCentral(window, unconfirmedUrl, CentralPassword);
        Assert.Equal("Sign-in failed: Confirm your email before signing in: open the link Central sent you", vm.Status);
        // The failure must also show in a visible TextBlock, not only in the view model.
        Assert.Contains(All<TextBlock>(await CentralPane(window)), t => t.Text == vm.Status && t.IsEffectivelyVisible);
        Assert.False(vm.IsSignedIn);
        // No sign-out is needed here because neither sign-in succeeded.
        Click(ButtonWithTip(window, "Dashboard"));
    });

    [Fact]
    public Task E4_approvals_show_a_request_no_longer_pending_and_a_hub_of_another_account() => Run(async () =>
    {
        var (central, url) = await StartCentral();
        await using var _ = central;
        var (window, vm, view) = await CentralApprovals(url);

        // Another session rejects "warehouse" first.
        using var other = new CentralAccess();
        await other.SignInAsync(url, CentralEmail, CentralPassword, default);
        // Rejects "warehouse" through the other session, so the shell's list still shows a request
        // the server no longer holds.
        await other.DecideJoinRequestAsync((await other.ListJoinRequestsAsync(default)).Single(r => r.Name == "warehouse").Id, false, default);

        // Approving the stale row makes the server refuse, and the page shows the
        // no-longer-pending message.
        Click(RowButton(view, "warehouse", "Approve"));
        await Until(() => All<TextBlock>(view).Any(t => t.Text == "That request is no longer pending"), what: "404");
        // "partner" is a hub already registered to another account, so its approval is refused
        // with a different message.
        Click(RowButton(view, "partner", "Approve"));
        await Until(() => All<TextBlock>(view).Any(t => t.Text == "That hub is registered to a different account"), what: "409");
        // Neither failed decision removes a row from the shell's list.
        Assert.Equal(3, vm.Approvals!.Requests.Count);
        // Only the other session's rejection changed the server; the refused approval of "partner"
        // left it pending.
        Assert.Equal(2, (await other.ListJoinRequestsAsync(default)).Count);
        await SignOutOfCentral(window);
    });

    [Fact]
    public Task J7_central_pane_signs_in_shows_the_org_and_its_tree_refreshes_and_signs_out() => Run(async () =>
    {
        var (central, url) = await StartCentral();
        await using var _ = central;
        var (window, _) = await OpenShell();
        var vm = await SignInToCentral(window, url, CentralPassword);
        var pane = await CentralPane(window);
        Assert.Equal("Signed in as " + CentralEmail, vm.Status);
        Assert.Contains(All<TextBlock>(pane), t => t.Text == "Example Org · 3 hubs · 2 of 4 machines reachable" && t.IsEffectivelyVisible);
        // Waits for seven visible rows, because the tree fills in after the summary line.
        await Until(() => TreeRows(pane).Count == 7, what: "tree rows");
        var rows = TreeRows(pane);
        Assert.Contains("Hub lab Reachable 1 machine reachable", rows);
        Assert.Contains("Machine gamma Reachable 1 agent", rows);   // under the nested hub lab-annex
        // Only a prefix is checked, since the rest of the relative "last seen" text can vary.
        Assert.Contains(rows, r => r.StartsWith("Machine beta Unreachable last seen 4"));
        Assert.Contains(rows, r => r.StartsWith("Hub office Unreachable last seen 3h ago"));

        // A hub that joins meanwhile shows on Refresh.
        using var other = new CentralAccess();
        await other.SignInAsync(url, CentralEmail, CentralPassword, default);
        // Approving "field" through the other session turns it into a hub that the shell does not
        // know about until Refresh.
        await other.DecideJoinRequestAsync((await other.ListJoinRequestsAsync(default)).Single(r => r.Name == "field").Id, true, default);
        Click(ButtonWith(pane, "Refresh"));
        await Until(() => TreeRows(pane).Contains("Hub field Unreachable never seen"), what: "refreshed tree");
        // The hub count rises to four, while the machine counts stay as before.
        Assert.Contains(All<TextBlock>(pane), t => t.Text == "Example Org · 4 hubs · 2 of 4 machines reachable");

        Click(ButtonWith(pane, "Sign out"));
        // Signing out also empties the tree; only then is the signed-out state checked.
        await Until(() => !vm.IsSignedIn && TreeRows(pane).Count == 0, what: "signed out");
        Assert.Equal("Not signed in", vm.Status);
        Assert.True(ButtonWith(pane, "Sign in").IsEffectivelyVisible);
        Click(ButtonWithTip(window, "Dashboard"));
    });

    [Fact]
    public Task J8_approvals_list_centrals_hub_join_requests_and_approve_and_reject_them() => Run(async () =>
    {
        var (central, url) = await StartCentral();
        await using var _ = central;
        var (window, vm, view) = await CentralApprovals(url);
        // The shell keeps the order in which the server lists the requests.
        Assert.Equal(new[] { "field", "warehouse", "partner" }, vm.Approvals!.Requests.Select(r => r.Name));
        Assert.Contains(All<TextBlock>(view), t => t.Text == "3 waiting");
        // A row's detail line joins the hub's platform fields with " · ".
        Assert.Contains(All<TextBlock>(view), t => t.Text == "windows · arm64 · 1.0.0");

        Click(RowButton(view, "field", "Approve"));
        // An approved row leaves the page, taking its buttons with it.
        await Until(() => !All<Button>(view).Any(b => b.DataContext is JoinRequestViewModel { Name: "field" }), what: "approved");
        Click(RowButton(view, "warehouse", "Reject"));
        // After the rejection only one request is still pending.
        await Until(() => vm.Approvals.PendingCount == 1, what: "rejected");
        Assert.Equal("partner", Assert.Single(vm.Approvals.Requests).Name);

        using var other = new CentralAccess();
        await other.SignInAsync(url, CentralEmail, CentralPassword, default);
        // The server agrees with the page: only "partner" is still waiting.
        Assert.Equal("partner", Assert.Single(await other.ListJoinRequestsAsync(default)).Name);
        var hubs = (await other.GetTreeAsync(default)).Hubs.Select(h => h.Name).ToList();
        Assert.Contains("field", hubs);
        // The approved request became a hub; the rejected one did not.
        Assert.DoesNotContain("warehouse", hubs);
        await SignOutOfCentral(window);
    });
}
