/*
 * Builds a default three-member team and seeds it into a store once per teams root.
 * EnsureSeededAsync checks for a marker file in the root, saves the starter team through the
 * store, and only then writes the marker. If the save throws, no marker exists and seeding runs
 * again on the next call.
 */
namespace Singular.Core.Teams;

public static class Starter
{
    /// <summary>
    /// The leading dot keeps this name apart from slugs made by ITeamStore.Slugify, which always
    /// start with a letter or digit. FileSystemTeamStore also lists only directories, so this file
    /// is never read as a team.
    /// </summary>
    private const string MarkerFileName = ".seeded-default";

    /// <summary>
    /// A new instance is built on each call, so every caller gets its own member arrays and Extra
    /// dictionaries. Only the Builder sets an Extra entry, permission_mode, which the file store
    /// writes as an extra frontmatter field.
    /// </summary>
    public static StoredTeam BuildStarterTeam() => new(
        Slug: "starter",
        Name: "Starter",
        Description: "Planner, Builder, Reviewer — the default trio.",
        Notes:
            """
            A three-agent template. The Planner breaks work into steps; the Builder executes
            them with edits; the Reviewer audits output against the plan. Use as-is or fork
            into a project team and customize.
            """,
        Members: new[]
        {
            new StoredMember(
                Slug: "planner",
                Name: "Planner",
                AgentType: "claude.code",
                Model: "claude-opus-4-7",
                Tools: new[] { "Read", "Glob", "Grep", "WebFetch", "WebSearch" },
                SystemPrompt:
                    """
                    You are the Planner. Break tasks into a short, numbered plan the
                    Builder can act on. Call out unknowns, risks, and the shortest
                    viable first step. Do not write code yourself — hand over to the
                    Builder.
                    """,
                Extra: new Dictionary<string, string>()),
            new StoredMember(
                Slug: "builder",
                Name: "Builder",
                AgentType: "claude.code",
                Model: "claude-sonnet-4-6",
                Tools: new[] { "Read", "Glob", "Grep", "WebFetch", "WebSearch",
                               "Edit", "Write", "Bash(git:*)", "Bash(dotnet:*)", "Bash(npm:*)" },
                SystemPrompt:
                    """
                    You are the Builder. Execute one plan step at a time with real
                    edits. Keep changes minimal and scoped. After each step, summarise
                    what changed in one or two lines and hand off to the Reviewer.
                    """,
                Extra: new Dictionary<string, string> { ["permission_mode"] = "acceptEdits" }),
            new StoredMember(
                Slug: "reviewer",
                Name: "Reviewer",
                AgentType: "claude.code",
                Model: "claude-sonnet-4-6",
                Tools: new[] { "Read", "Glob", "Grep", "WebFetch", "WebSearch",
                               "Bash(git diff:*)", "Bash(git log:*)" },
                SystemPrompt:
                    """
                    You are the Reviewer. Audit the Builder's changes against the
                    Planner's plan. Flag regressions, unclear names, missing tests,
                    and scope creep. Approve or request a specific change — don't
                    rewrite.
                    """,
                Extra: new Dictionary<string, string>()),
        });

    /// <summary>
    /// Seed the default team once per install. A hidden marker file in the
    /// teams root prevents re-seeding after the user deletes the Starter.
    /// </summary>
    public static async Task EnsureSeededAsync(ITeamStore store, string root, CancellationToken ct = default)
    {
        // The root is created here rather than left to the store, because the marker check and
        // write below act directly on this path.
        Directory.CreateDirectory(root);
        var marker = Path.Combine(root, MarkerFileName);
        if (File.Exists(marker)) return;

        // With FileSystemTeamStore, this overwrites the files of any existing "starter" team and
        // deletes member files that are not in this three-member roster.
        await store.SaveAsync(BuildStarterTeam(), ct);
        // The marker holds a UTC round-trip timestamp, but only its existence is checked above;
        // deleting the marker makes the next call seed the starter team again.
        await File.WriteAllTextAsync(marker, DateTimeOffset.UtcNow.ToString("O"), ct);
    }
}
