/*
 * Tests the file-backed team and project stores by saving records, reading them back from disk and
 * deleting them, each in a new folder under the temp path. Members and agents are written as
 * Markdown files with frontmatter, so body text is compared trimmed. One test edits a member file
 * by hand to check that fields the stores do not model are kept when the file is saved again. The
 * starter test checks that seeding happens only once for a root.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Singular.Core.Projects;
using Singular.Core.Teams;

namespace Singular.Tests;

public class StoreTests
{
    /// <summary>
    /// A new GUID folder per call keeps tests from reading each other's files. The stores receive
    /// it without it being created first.
    /// </summary>
    private static string NewDir() => Path.Combine(Path.GetTempPath(), "singular-tests", Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task Team_store_saves_lists_gets_and_deletes_teams_and_members()
    {
        var root = NewDir();
        var store = new FileSystemTeamStore(root, NullLogger<FileSystemTeamStore>.Instance);
        var lead = new StoredMember("lead", "Lead", "claude.code", "sonnet", ["Read", "Edit"], "You lead.",
            new Dictionary<string, string>());
        await store.SaveAsync(new StoredTeam("backend", "Backend", "APIs", "Ship it.", [lead]), default);
        // Adds a second member to an existing team. The with-expression copies Tools from lead,
        // which is why tester later reports Read and Edit.
        await store.SaveMemberAsync("backend", lead with { Slug = "tester", Name = "Tester", SystemPrompt = "You test." }, default);

        var team = Assert.Single(await store.ListAsync(default));
        Assert.Equal("Backend", team.Name);
        // Body text is compared after Trim, so line breaks around Markdown content do not affect
        // the result.
        Assert.Equal("Ship it.", team.Notes.Trim());
        // Slugs are sorted before comparing, so the test does not depend on the order members load
        // in.
        Assert.Equal(["lead", "tester"], team.Members.Select(m => m.Slug).Order());
        var tester = (await store.GetAsync("backend", default))!.Members.Single(m => m.Slug == "tester");
        Assert.Equal("You test.", tester.SystemPrompt.Trim());
        Assert.Equal(["Read", "Edit"], tester.Tools);
        // Each team is stored in a folder named by its slug, and that folder holds team.md.
        Assert.True(File.Exists(Path.Combine(root, "backend", "team.md")));

        // Removing one member leaves the other. Deleting the team then makes ListAsync return
        // empty and GetAsync return null.
        await store.DeleteMemberAsync("backend", "tester", default);
        Assert.Equal(["lead"], (await store.GetAsync("backend", default))!.Members.Select(m => m.Slug));
        await store.DeleteTeamAsync("backend", default);
        Assert.Empty(await store.ListAsync(default));
        Assert.Null(await store.GetAsync("backend", default));
    }

    [Fact]
    public async Task Starter_seeds_the_default_team_once()
    {
        var root = NewDir();
        var store = new FileSystemTeamStore(root, NullLogger<FileSystemTeamStore>.Instance);
        // On an empty store, seeding writes exactly one team that has members.
        await Starter.EnsureSeededAsync(store, root);
        var seeded = Assert.Single(await store.ListAsync(default));
        Assert.NotEmpty(seeded.Members);

        await store.DeleteTeamAsync(seeded.Slug, default);
        // Calling again after that team was deleted must not recreate it. Starter therefore
        // decides whether to seed by something other than whether any team exists.
        await Starter.EnsureSeededAsync(store, root);
        Assert.Empty(await store.ListAsync(default));
    }

    [Fact]
    public async Task Unknown_list_and_map_fields_of_a_member_survive_a_load_and_a_save()
    {
        // A YAML flow list and a nested map, neither of which the member records have a property
        // for.
        const string handAdded = "labels: [ui, api]\nowner:\n  team: web\n";
        static void AssertKept(string file)
        {
            // Frontmatter.Parse returns untyped YAML values, with lists as sequences of objects
            // and maps as object-keyed dictionaries, hence the casts.
            var fields = Frontmatter.Parse(File.ReadAllText(file)).Fields;
            Assert.Equal(["ui", "api"], ((IEnumerable<object>)fields["labels"]!).Select(l => l.ToString()));
            Assert.Equal("web", ((IDictionary<object, object>)fields["owner"]!)["team"]);
        }

        var root = NewDir();
        var teams = new FileSystemTeamStore(root, NullLogger<FileSystemTeamStore>.Instance);
        var member = new StoredMember("ann", "Ann", "claude.code", null, [], "You build.", new Dictionary<string, string>());
        await teams.SaveAsync(new StoredTeam("crew", "Crew", null, "", [member]), default);
        var memberFile = Path.Combine(root, "crew", "members", "ann.md");
        // Inserts the extra fields at the end of the frontmatter, directly before the closing ---
        // line that comes before the prompt.
        File.WriteAllText(memberFile, File.ReadAllText(memberFile).Replace("---\nYou build.", handAdded + "---\nYou build."));
        // The member is loaded and saved again unchanged. The save must carry the unknown fields
        // forward rather than rebuild the file from the record alone.
        await teams.SaveMemberAsync("crew", (await teams.GetAsync("crew", default))!.Members.Single(), default);
        AssertKept(memberFile);

        // Projects use the same root, and a project's agents go under its members folder, as team
        // members do.
        var projects = new FileSystemProjectStore(root, NullLogger<FileSystemProjectStore>.Instance);
        var agent = new ProjectAgent("dev", "Dev", "claude.code", null, [], "You code.", "/tmp/wt/dev", "singular/app/dev", null,
            new Dictionary<string, string>());
        // Uses PerMember worktree mode, with a worktree path and branch set on each agent.
        await projects.SaveAsync(new StoredProject("app", "App", DateTimeOffset.UtcNow, "/tmp/repo", "main",
            WorktreeMode.PerMember, null, "", new ProjectTeam("App team", null, "", [agent])), default);
        var agentFile = Path.Combine(root, "app", "members", "dev.md");
        File.WriteAllText(agentFile, File.ReadAllText(agentFile).Replace("---\nYou code.", handAdded + "---\nYou code."));
        await projects.SaveAgentAsync("app", (await projects.GetAsync("app", default))!.Team.Agents.Single(), default);
        AssertKept(agentFile);
    }

    [Fact]
    public async Task Project_store_saves_lists_gets_and_deletes_projects()
    {
        var store = new FileSystemProjectStore(NewDir(), NullLogger<FileSystemProjectStore>.Instance);
        var agent = new ProjectAgent("dev", "Dev", "claude.code", "sonnet", ["Bash"], "You code.",
            "/tmp/wt/dev", "singular/app/dev", null, new Dictionary<string, string>());
        var project = new StoredProject("app", "App", DateTimeOffset.UtcNow, "/tmp/repo", "main",
            WorktreeMode.PerMember, null, "Notes.", new ProjectTeam("App team", null, "Lead notes.", [agent]));
        await store.SaveAsync(project, default);

        var loaded = Assert.Single(await store.ListAsync(default));
        Assert.Equal("App", loaded.Name);
        Assert.Equal("main", loaded.BaseBranch);
        var member = Assert.Single(loaded.Team.Agents);
        Assert.Equal("/tmp/wt/dev", member.WorktreePath);
        Assert.Equal("You code.", member.SystemPrompt.Trim());

        // Saving an agent with a new slug adds it, giving two agents. Deleting by slug brings the
        // count back to one.
        await store.SaveAgentAsync("app", agent with { Slug = "qa", Name = "QA" }, default);
        Assert.Equal(2, (await store.GetAsync("app", default))!.Team.Agents.Count);
        await store.DeleteAgentAsync("app", "qa", default);
        Assert.Single((await store.GetAsync("app", default))!.Team.Agents);

        // Deleting the project makes GetAsync return null and leaves ListAsync empty.
        await store.DeleteAsync("app", default);
        Assert.Null(await store.GetAsync("app", default));
        Assert.Empty(await store.ListAsync(default));
    }
}
