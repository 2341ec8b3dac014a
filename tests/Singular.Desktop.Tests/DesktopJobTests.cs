/*
 * Runs each desktop job through the single app started for the test run, using its shell window,
 * services and data folders. Because ByName orders tests by method name, state carries over from
 * one test to the next. The E tests check refusals, J1 to J8 run the jobs, and the Z test shuts
 * the host down last, once nothing else needs it. The helpers find controls by type, placeholder,
 * caption or tooltip, and tests change them as a user would. Each test then waits on a condition,
 * since bindings and host calls finish asynchronously.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Singular.Contracts;
using Singular.Core.Projects;
using Singular.Core.Teams;
using Singular.Desktop.Services;
using Singular.Desktop.ViewModels;
using Singular.Desktop.ViewModels.Services;
using Singular.Desktop.Views;
using Xunit.Abstractions;
using Xunit.Sdk;
using static Singular.Desktop.Tests.Desktop;

namespace Singular.Desktop.Tests;

/// <summary>
/// One test a job, each through the shell window App made at start, its view models and views, in
/// name order: the workspace job uses the project the new-project job made, and quitting comes last.
/// </summary>
[TestCaseOrderer("Singular.Desktop.Tests.ByName", "Singular.Desktop.Tests")]
public partial class DesktopJobTests
{
    /// <summary>
    /// The project J4 creates, which J5 finds by this name.
    /// </summary>
    private const string ProjectName = "Shop";

    /// <summary>
    /// Uses the window the app made at start, rather than a new one, and waits until some
    /// ContentControl shows the current page, so the page's controls exist before a test searches
    /// for them.
    /// </summary>
    private static async Task<(MainWindow Window, MainWindowViewModel Vm)> OpenShell()
    {
        var window = (MainWindow)Lifetime.MainWindow!;
        var vm = (MainWindowViewModel)window.DataContext!;
        window.Show();
        await Until(() => All<ContentControl>(window).Any(c => c.Content == vm.CurrentPage));
        return (window, vm);
    }

    /// <summary>
    /// Opens a dialog through the shell button with the given tooltip. Single throws if two dialogs
    /// of that type are open. The last wait lets the dialog's content appear before the caller
    /// looks for its controls.
    /// </summary>
    private static async Task<T> DialogOpened<T>(MainWindow window, string tip) where T : Window
    {
        Click(ButtonWithTip(window, tip));
        await Until(() => Lifetime.Windows.OfType<T>().Any(), what: typeof(T).Name);
        var dialog = Lifetime.Windows.OfType<T>().Single();
        await Until(() => All<Button>(dialog).Any());
        return dialog;
    }

    /// <summary>
    /// The placeholder must be unique within the given control, or Single throws.
    /// </summary>
    private static TextBox Box(Avalonia.Visual dialog, string placeholder) =>
        All<TextBox>(dialog).Single(t => t.PlaceholderText == placeholder);

    /// <summary>
    /// When a TextBlock is built from inlines, its text is the Run texts joined; other inline kinds
    /// add nothing. For example, runs "Claude " and "ready" give "Claude ready". Otherwise the
    /// plain Text is used, with null read as "".
    /// </summary>
    private static string Text(TextBlock block) =>
        block.Inlines is { Count: > 0 } inlines ? string.Concat(inlines.OfType<Run>().Select(r => r.Text)) : block.Text ?? "";

    /// <summary>
    /// Raises Click as a routed event on the button itself. The assertion first makes a disabled
    /// button fail the test, naming that button.
    /// </summary>
    private static void Press(Button button)
    {
        Assert.True(button.IsEffectivelyEnabled, $"{button.Name} is disabled");
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [Fact]
    public Task E1_empty_project_name_and_a_folder_that_is_not_a_repo_keep_Create_disabled() => Run(async () =>
    {
        var (window, _) = await OpenShell();
        var dialog = await DialogOpened<NewProjectDialog>(window, "New project");
        var vm = (NewProjectDialogViewModel)dialog.DataContext!;
        var create = dialog.FindControl<Button>("CreateButton")!;
        // A folder under the config home that git does not know, so the dialog offers to
        // initialize it.
        var folder = Directory.CreateDirectory(Path.Combine(ConfigHome, "plain")).FullName;

        Box(dialog, "Choose a git repo").Text = folder;
        await Until(() => ButtonWith(dialog, "Initialize").IsEffectivelyVisible, what: "not a git repo");
        Assert.False(vm.IsRepo);
        Assert.False(create.IsEffectivelyEnabled);

        Click(ButtonWith(dialog, "Initialize"));
        // Initializing makes the folder a repo and selects a branch; both are needed before Create
        // can enable.
        await Until(() => vm.IsRepo && vm.SelectedBranch is not null, what: "git init");
        Assert.True(Directory.Exists(Path.Combine(folder, ".git")));
        Assert.False(create.IsEffectivelyEnabled);   // the name is still empty
        var sharedBranch = Box(dialog, "agent/<project-slug>");
        // The shared-branch box only appears once the shared worktree mode is chosen.
        Assert.False(sharedBranch.IsEffectivelyVisible);
        All<RadioButton>(dialog).Single(r => r.Content as string == "Shared worktree (co-editing)").IsChecked = true;
        await Until(() => sharedBranch.IsEffectivelyVisible, what: "shared branch box");
        // The first TextBox is the project name. A name of only spaces still counts as empty.
        All<TextBox>(dialog).First().Text = "   ";
        // Waits until the spaces reach the view model, so the check below sees the updated state.
        await Until(() => vm.Name == "   ");
        Assert.False(create.IsEffectivelyEnabled);

        Press(dialog.FindControl<Button>("CancelButton")!);
        await Until(() => !Lifetime.Windows.OfType<NewProjectDialog>().Any(), what: "dialog closed");
        // Cancelling stores no project. This matters because J4 and J5 rely on Shop being the
        // project they work with.
        Assert.Empty(await CurrentApp.Services.GetRequiredService<IProjectStore>().ListAsync());
    });

    [Fact]
    public Task E2_a_host_that_fails_to_start_is_reported_in_the_status_line() => Run(async () =>
    {
        var sp = CurrentApp.Services;
        // What DesktopServices leaves when the host does not start: the client on a port nothing serves.
        var vm = new MainWindowViewModel(
            new SwitchableOrchestrationClient(new GrpcOrchestrationClient(ChildProcess.FreePort(), NullLogger<GrpcOrchestrationClient>.Instance)),
            sp.GetRequiredService<IAgentCatalog>(), new ThemeService(), sp.GetRequiredService<IUserSettings>(),
            sp.GetRequiredService<IClaudeCliProbe>(), sp.GetRequiredService<ITeamStore>(), _ => Task.FromResult<AgentDefinition?>(null));
        // A separate window for this view model, closed at the end, so the app's own shell is
        // untouched.
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // The first refresh fails because nothing listens on that port, and the status line
        // reports it with the "Refresh failed: " prefix.
        await vm.InitializeAsync();
        await Until(() => All<TextBlock>(window).Any(t => t.Text?.StartsWith("Refresh failed: ") == true), what: "status line");
        window.Close();
    });

    [Fact]
    public Task J1_start_opens_the_dashboard_with_the_claude_banner_and_the_host_running() => Run(async () =>
    {
        var (window, vm) = await OpenShell();
        Assert.IsType<DashboardViewModel>(vm.CurrentPage);
        // Waits for both the Claude probe and the first status message, which arrive separately
        // after start.
        await Until(() => vm.Dashboard.ClaudeStatus is not null && vm.StatusMessage is not null, what: "start-up load");
        var status = vm.Dashboard.ClaudeStatus!;
        var banner = All<Border>(window).Single(b => b.Classes.Contains("banner"));
        Assert.True(banner.IsEffectivelyVisible);
        // The banner's class depends on whether Claude is available: "success" if it is, "error"
        // if not.
        Assert.Contains(status.IsAvailable ? "success" : "error", banner.Classes);
        // Exactly one line of the banner is visible, and Text flattens its inlines before the
        // check.
        var line = All<TextBlock>(banner).Where(t => t.IsEffectivelyVisible).Select(Text).Single();
        Assert.Contains(status.IsAvailable ? status.Version! : status.Error!, line);
        Assert.StartsWith("Connected.", vm.StatusMessage);
        // The host process started with the app is listening on its port.
        Assert.True(Listening(CurrentApp.Services.GetRequiredService<HostProcessLauncher>().Port));
    });

    [Fact]
    public Task J2_rail_navigates_and_theme_toggles_from_top_bar_and_settings_and_is_saved() => Run(async () =>
    {
        var (window, _) = await OpenShell();
        // Visits each page from the rail and waits for its view type. The loop ends back on the
        // Dashboard.
        foreach (var (tip, view) in new[] { ("Teams", typeof(TeamsView)), ("Workspace", typeof(AgentWorkspaceView)),
                     ("Settings", typeof(SettingsView)), ("Dashboard", typeof(DashboardView)) })
        {
            Click(ButtonWithTip(window, tip));
            await Until(() => All<Control>(window).Any(c => c.GetType() == view), what: view.Name);
        }

        var before = CurrentApp.RequestedThemeVariant;
        Click(ButtonWithTip(window, "Toggle theme (switch between dark and light)"));
        await Until(() => CurrentApp.RequestedThemeVariant != before, what: "theme change");
        // Reads settings.json through a fresh JsonUserSettings, so the value checked is the one
        // saved on disk, not one held in memory.
        var saved = new JsonUserSettings(Path.Combine(DataDir, "settings.json")).Theme;
        Assert.Equal(CurrentApp.RequestedThemeVariant == ThemeVariant.Light ? AppTheme.Light : AppTheme.Dark, saved);

        Click(ButtonWithTip(window, "Settings"));
        await Until(() => All<SettingsView>(window).Any());
        // Toggling from Settings goes back to the starting variant, and that change is saved as
        // well.
        Click(ButtonWith(All<SettingsView>(window).Single(), "Toggle"));
        await Until(() => CurrentApp.RequestedThemeVariant == before, what: "theme back");
        Assert.NotEqual(saved, new JsonUserSettings(Path.Combine(DataDir, "settings.json")).Theme);
    });

    [Fact]
    public Task J3_teams_page_creates_edits_and_deletes_a_team_and_its_member_on_disk() => Run(async () =>
    {
        var (window, vm) = await OpenShell();
        Click(ButtonWithTip(window, "Teams"));
        // The seeded "starter" team must be loaded before a new team is added beside it.
        await Until(() => All<TeamsView>(window).Any() && vm.Teams.Teams.Any(t => t.Slug == "starter"), what: "seeded team");
        var view = All<TeamsView>(window).Single();

        Click(ButtonWithTip(view, "New team"));
        await Until(() => vm.Teams.Detail?.Name == "Untitled team", what: "new team");
        // Editing before the new team is selected in the list could target another team.
        await Until(() => All<ListBox>(view).Any(l => l.SelectedItem == vm.Teams.SelectedTeam), what: "new team selected in the list");
        var slug = vm.Teams.Detail!.Slug;
        var teamDir = Path.Combine(DataDir, "teams", slug);
        await Until(() => All<Grid>(view).Any(g => g.DataContext == vm.Teams.Detail));
        // The detail grid's first three boxes are filled, and each value is then checked in
        // team.md.
        var boxes = All<TextBox>(All<Grid>(view).First(g => g.DataContext == vm.Teams.Detail)).ToList();
        boxes[0].Text = "Docs crew";
        boxes[1].Text = "Writes the docs";
        boxes[2].Text = "Keep it short.";
        Click(ButtonWith(view, "Save team metadata"));
        // Saving is asynchronous, so the file is polled until the new name appears in it.
        await Until(() => File.ReadAllText(Path.Combine(teamDir, "team.md")).Contains("Docs crew"), what: "team.md");
        Assert.Contains("Writes the docs", File.ReadAllText(Path.Combine(teamDir, "team.md")));
        Assert.Contains("Keep it short.", File.ReadAllText(Path.Combine(teamDir, "team.md")));

        Click(ButtonWithTip(view, "Add member"));
        await Until(() => vm.Teams.Detail.Editor is not null && All<ScrollViewer>(view).Any(s => s.DataContext == vm.Teams.Detail.Editor), what: "member editor");
        await Until(() => All<ListBox>(view).Any(l => l.SelectedItem == vm.Teams.Detail.SelectedMember), what: "new member selected in the list");
        var editor = All<ScrollViewer>(view).First(s => s.DataContext == vm.Teams.Detail.Editor);
        var memberFile = Path.Combine(teamDir, "members", vm.Teams.Detail.Editor!.Slug + ".md");
        // Adding a member writes its file at once, before any save.
        Assert.True(File.Exists(memberFile));
        All<TextBox>(editor).First().Text = "Critic";
        Click(ButtonWith(editor, "Save member"));
        await Until(() => File.ReadAllText(memberFile).Contains("name: Critic"), what: "member saved");
        All<TextBox>(editor).First().Text = "Changed my mind";
        // Revert discards the unsaved text and restores the saved name.
        Click(ButtonWith(editor, "Revert"));
        await Until(() => All<TextBox>(editor).First().Text == "Critic", what: "revert");

        Click(ButtonWith(view, "Delete member"));
        await Until(() => !File.Exists(memberFile), what: "member file removed");
        Click(ButtonWith(view, "Delete team"));
        // Deleting the team removes its whole folder, not just team.md.
        await Until(() => !Directory.Exists(teamDir), what: "team folder removed");
        Assert.DoesNotContain(vm.Teams.Teams, t => t.Slug == slug);
    });

    [Fact]
    public Task J4_new_project_makes_worktrees_a_team_and_an_agent_per_member_and_opens_the_workspace() => Run(async () =>
    {
        var (window, vm) = await OpenShell();
        var repo = GitRepo();
        var dialog = await DialogOpened<NewProjectDialog>(window, "New project");
        var form = (NewProjectDialogViewModel)dialog.DataContext!;
        var create = dialog.FindControl<Button>("CreateButton")!;
        // Waits for the starter team's three members to load into the roster.
        await Until(() => form.SelectedTeam?.Slug == "starter" && form.Members.Count == 3, what: "starter roster");

        All<TextBox>(dialog).First().Text = ProjectName;
        // Roster edits: leave the reviewer out, rename the planner.
        All<CheckBox>(dialog).Single(c => c.DataContext is ProjectMemberDraftViewModel { Slug: "reviewer" }).IsChecked = false;
        var planner = form.Members.Single(m => m.Slug == "planner");
        // Picks the planner's Edit button by its CommandParameter, since each row has one.
        Click(All<Button>(dialog).Single(b => ToolTip.GetTip(b) as string == "Edit member" && b.CommandParameter == planner));
        await Until(() => All<TextBox>(dialog).Any(t => t.DataContext == planner && t.IsEffectivelyVisible), what: "member expanded");
        All<TextBox>(dialog).First(t => t.DataContext == planner).Text = "Lead";
        Assert.False(create.IsEffectivelyEnabled);   // no repo yet

        Box(dialog, "Choose a git repo").Text = repo;
        // Probing the repo selects its main branch.
        await Until(() => form.IsRepo && form.SelectedBranch == "main", what: "repo probed");
        Click(ButtonWithTip(dialog, "Create a new branch off this one"));
        await Until(() => All<TextBox>(dialog).Any(t => t.PlaceholderText == "new-branch-name" && t.IsEffectivelyVisible));
        Box(dialog, "new-branch-name").Text = "release";
        Click(ButtonWith(dialog, "Add"));
        // The new branch becomes the base; with a name, repo and branch set, Create enables.
        await Until(() => form.SelectedBranch == "release" && create.IsEffectivelyEnabled, what: "new base branch");

        Press(create);
        // Two agents, because the reviewer was left out. Creating worktrees and agents can be
        // slow, hence the 60-second wait.
        await Until(() => vm.StatusMessage == $"Project '{ProjectName}' created (2 agents).", 60000, "project created");
        Assert.Same(vm.Workspace, vm.CurrentPage);
        Assert.Equal(ProjectName, vm.Workspace.SelectedProject?.Name);
        await Until(() => All<ComboBox>(window).Any(c => c.SelectedItem == vm.Workspace.SelectedProject), what: "workspace on the project");

        var worktrees = Git(repo, "worktree", "list");
        // Worktree branches use member slugs, so the renamed planner keeps agent/planner.
        Assert.Contains("[agent/planner]", worktrees);
        Assert.Contains("[agent/builder]", worktrees);
        Assert.DoesNotContain("reviewer", worktrees);
        var agents = await CurrentApp.Services.GetRequiredService<IOrchestrationClient>().ListAgentsAsync();
        var mine = agents.Where(a => a.Name.StartsWith(ProjectName + " / ")).ToList();
        // Agent names are "<project> / <member name>", so the renamed planner shows as Lead.
        Assert.Equal(new[] { "Shop / Builder", "Shop / Lead" }, mine.Select(a => a.Name).Order());
        // Both agents belong to one team, and that team id is set.
        Assert.Single(mine.Select(a => a.TeamId).Distinct());
        Assert.NotNull(mine[0].TeamId);
    });

    [Fact]
    public Task J5_workspace_stops_and_starts_a_member_streams_a_reply_once_with_events_and_reopens_from_the_dashboard() => Run(async () =>
    {
        var (window, vm) = await OpenShell();
        // Relies on the project J4 created.
        var project = vm.Projects.Single(p => p.Name == ProjectName);
        vm.Workspace.SelectedProject = project;
        Click(ButtonWithTip(window, "Workspace"));
        await Until(() => vm.Workspace.Conversation is not null && vm.Workspace.SelectedMember?.LiveAgent?.Status == AgentStatus.Idle, 60000, "member ready");
        var view = All<AgentWorkspaceView>(window).Single();
        // Stops and then restarts the member, each time waiting for the host to report the new
        // status.
        Click(ButtonWith(view, "Stop"));
        await Until(() => vm.Workspace.SelectedMember!.LiveAgent!.Status == AgentStatus.Stopped, 60000, "member stopped");
        Click(ButtonWith(view, "Start"));
        await Until(() => vm.Workspace.SelectedMember!.LiveAgent!.Status == AgentStatus.Idle, 60000, "member started again");

        All<TextBox>(view).Single(t => t.PlaceholderText?.StartsWith("Type a message") == true).Text = "ping";
        Click(ButtonWith(view, "Send"));
        var chat = vm.Workspace.Conversation!;
        // Waits for an agent message that has finished streaming and is not empty.
        await Until(() => chat.Messages.Any(m => m.Role == MessageRole.Agent && !m.IsStreaming && m.Text.Length > 0), 60000, "reply");
        // Exactly one agent message: the streamed reply is not duplicated.
        var reply = Assert.Single(chat.Messages, m => m.Role == MessageRole.Agent);
        Assert.Contains("ping", reply.Text);
        Assert.Single(chat.Messages, m => m.Role == MessageRole.User && m.Text == "ping");
        await Until(() => All<TextBlock>(view).Any(t => t.Text == reply.Text), what: "reply shown");
        Assert.NotEmpty(vm.Workspace.Events!.Entries);
        Assert.NotNull(vm.Workspace.TeamActivity);
        Assert.True(All<TextBlock>(view).Single(t => t.Text == "Team activity").IsEffectivelyVisible);

        // Clears the selection first, so reopening from the Dashboard has to set it again;
        // otherwise the final wait could already be true.
        vm.Workspace.SelectedProject = null;
        Click(ButtonWithTip(window, "Dashboard"));
        // The Dashboard lists the project as a button whose DataContext is the project.
        await Until(() => All<DashboardView>(window).Any(d => All<Button>(d).Any(b => b.DataContext == project)), what: "recent projects");
        Click(All<Button>(All<DashboardView>(window).Single()).Single(b => b.DataContext == project));
        await Until(() => vm.CurrentPage == vm.Workspace && vm.Workspace.SelectedProject == project, what: "reopened");
    });

    [Fact]
    public Task J6_new_agent_dialog_creates_the_agent_on_the_host_and_the_workspace_list_opens_it() => Run(async () =>
    {
        var (window, vm) = await OpenShell();
        var repo = GitRepo();
        var dialog = await DialogOpened<NewAgentDialog>(window, "New agent");
        var form = (NewAgentDialogViewModel)dialog.DataContext!;
        Assert.Equal("claude.code", form.SelectedType?.AgentType);
        Assert.NotNull(form.SelectedModel);
        // Create stays disabled until the agent has a name.
        Assert.False(dialog.FindControl<Button>("CreateButton")!.IsEffectivelyEnabled);

        All<TextBox>(dialog).First().Text = "Solo";
        Box(dialog, "No repo selected — agent gets a scratch workdir").Text = repo;
        // Probing the repo proposes a worktree branch named after the repo's current branch.
        await Until(() => form.IsRepo && form.WorktreeBranchName == "agent/main", what: "repo probed");
        All<TextBox>(dialog).Last().Text = "Be brief.";
        Press(dialog.FindControl<Button>("CreateButton")!);
        await Until(() => vm.StatusMessage == "Created Solo.", 60000, "agent created");

        var agent = Assert.Single(await CurrentApp.Services.GetRequiredService<IOrchestrationClient>().ListAgentsAsync(), a => a.Name == "Solo");
        Assert.Equal("claude.code", agent.AgentType);
        // The worktree the form proposed was created in the repo.
        Assert.Contains(form.WorktreePath, Git(repo, "worktree", "list"));

        await Until(() => All<AgentWorkspaceView>(window).Any(), what: "workspace");
        var view = All<AgentWorkspaceView>(window).Single();
        var solo = vm.Agents.Single(a => a.Id == agent.Id);
        var list = All<ListBox>(view).Single(l => l.ItemsSource == vm.Agents);
        // After creation the shell shows the workspace with the new agent selected and open.
        await Until(() => list.SelectedItem == solo && vm.Workspace.OpenAgent == solo, what: "new agent open");
        // Deselecting closes the conversation, and reselecting opens it again; this checks that
        // the list drives the workspace.
        list.SelectedItem = null;
        await Until(() => vm.Workspace.Conversation is null, what: "closed");
        list.SelectedItem = solo;
        await Until(() => vm.Workspace.Conversation is not null && solo.Status == AgentStatus.Idle, 60000, "opened from the list");
        All<TextBox>(view).Single(t => t.PlaceholderText?.StartsWith("Type a message") == true).Text = "hello solo";
        Click(ButtonWith(view, "Send"));
        await Until(() => vm.Workspace.Conversation!.Messages.Any(m => m.Role == MessageRole.Agent && !m.IsStreaming && m.Text.Contains("hello solo")), 60000, "reply");
    });

    [Fact]
    public Task Z_quitting_stops_the_host() => Run(async () =>
    {
        var port = CurrentApp.Services.GetRequiredService<HostProcessLauncher>().Port;
        // The host from start-up is still running when the last test begins.
        Assert.True(Listening(port));
        // Quit as the window manager asks; the test keeps the app itself running. The open event
        // streams end with the host, as they do while the app closes, and the views take that.
        Lifetime.ShutdownRequested += (_, e) => e.Cancel = true;
        // TryShutdown reports false because the handler above cancelled it, yet the host has
        // stopped by the time it returns.
        Assert.False(Lifetime.TryShutdown());
        Assert.False(Listening(port));
        var settled = DateTime.UtcNow.AddSeconds(2);
        // Gives the views two seconds to handle the ended streams before the test returns.
        await Until(() => DateTime.UtcNow > settled);
    });
}

/// <summary>Runs a class's tests in the order of their names.</summary>
public sealed class ByName : ITestCaseOrderer
{
    /// <summary>
    /// Ordinal comparison sorts the partial class's tests as E1 to E4, J1 to J8, then Z. That puts
    /// the Central jobs J7 and J8 after J6 and leaves Z last.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
}
