/*
 * Keeps each project as a folder under a root directory, holding a project.md file and a members
 * folder with one .md file per agent. Each file is frontmatter fields plus a body. Reads rebuild a
 * StoredProject by parsing these files, filling defaults for any missing fields. Writes go the
 * other way through ProjectFields and AgentFields, and every file is written through
 * WriteAtomicAsync. Frontmatter keys an agent file has but this code does not model are kept in
 * Extra and written back on save.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Singular.Core.Teams;

namespace Singular.Core.Projects;

/// <summary>
/// Reads and writes projects to disk under a root directory.
/// Each project dir holds project.md plus a members/ sub-directory of agent files — the
/// same on-disk shape as agent teams, so users can commit these to a team repo.
/// </summary>
public sealed class FileSystemProjectStore : IProjectStore
{
    private readonly string _root;
    private readonly ILogger<FileSystemProjectStore> _log;

    /// <summary>
    /// Creates the root folder straight away, so listing a new store returns an empty list instead
    /// of failing on a missing directory.
    /// </summary>
    public FileSystemProjectStore(string root, ILogger<FileSystemProjectStore> log)
    {
        _root = root;
        _log = log;
        Directory.CreateDirectory(_root);
    }

    public string RootPath => _root;

    public Task<IReadOnlyList<StoredProject>> ListAsync(CancellationToken ct)
    {
        var rows = new List<StoredProject>();
        // Ordinal sort gives a stable order that does not depend on culture. Folders with no
        // project.md are left out without a warning, because LoadProject returns null for them.
        foreach (var dir in Directory.EnumerateDirectories(_root).OrderBy(p => p, StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            var slug = Path.GetFileName(dir);
            try
            {
                var project = LoadProject(dir, slug);
                if (project is not null) rows.Add(project);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Skipping malformed project at {Dir}", dir);
            }
        }
        return Task.FromResult<IReadOnlyList<StoredProject>>(rows);
    }

    public Task<StoredProject?> GetAsync(string slug, CancellationToken ct)
    {
        var dir = Path.Combine(_root, slug);
        // This path is not wrapped in a try block, so a parse error here reaches the caller, while
        // ListAsync would skip the same folder.
        return Task.FromResult(Directory.Exists(dir) ? LoadProject(dir, slug) : null);
    }

    /// <summary>
    /// Writes project.md first, then removes member files for agents no longer in the team, then
    /// rewrites every current agent.
    /// </summary>
    public async Task SaveAsync(StoredProject project, CancellationToken ct)
    {
        var dir = Path.Combine(_root, project.Slug);
        Directory.CreateDirectory(Path.Combine(dir, "members"));

        await WriteAtomicAsync(
            Path.Combine(dir, "project.md"),
            Frontmatter.Serialize(ProjectFields(project), project.Notes),
            ct);

        // Reconcile members/ — drop any files for agents no longer in the team, then write fresh.
        var current = project.Team.Agents
            .Select(a => a.Slug)
            .ToHashSet(StringComparer.Ordinal);
        // Example: the team holds agents a and b, and members holds a.md and c.md. c.md is deleted
        // here, and the loop below writes a.md and b.md.
        foreach (var file in Directory.EnumerateFiles(Path.Combine(dir, "members"), "*.md"))
        {
            var slug = Path.GetFileNameWithoutExtension(file);
            if (!current.Contains(slug)) File.Delete(file);
        }

        foreach (var agent in project.Team.Agents)
        {
            var path = Path.Combine(dir, "members", agent.Slug + ".md");
            var md = Frontmatter.Serialize(AgentFields(agent), agent.SystemPrompt);
            await WriteAtomicAsync(path, md, ct);
        }
    }

    public Task DeleteAsync(string slug, CancellationToken ct)
    {
        var dir = Path.Combine(_root, slug);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes or replaces a single member file without touching project.md or the other members. It
    /// creates the members folder if needed, so the project folder need not exist yet.
    /// </summary>
    public Task SaveAgentAsync(string projectSlug, ProjectAgent agent, CancellationToken ct)
    {
        var dir = Path.Combine(_root, projectSlug, "members");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, agent.Slug + ".md");
        var md = Frontmatter.Serialize(AgentFields(agent), agent.SystemPrompt);
        return WriteAtomicAsync(path, md, ct);
    }

    public Task DeleteAgentAsync(string projectSlug, string agentSlug, CancellationToken ct)
    {
        var path = Path.Combine(_root, projectSlug, "members", agentSlug + ".md");
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when project.md is absent, which callers treat as "not a project".
    /// </summary>
    private StoredProject? LoadProject(string dir, string slug)
    {
        var metaPath = Path.Combine(dir, "project.md");
        if (!File.Exists(metaPath)) return null;

        var fm = Frontmatter.Parse(File.ReadAllText(metaPath));
        var name = ReadString(fm.Fields, "name") ?? slug;
        // A missing or unparsable created_at falls back to the current time. It is not written
        // back here, so it can differ from one load to the next until the project is saved.
        var createdAt = ParseDate(ReadString(fm.Fields, "created_at")) ?? DateTimeOffset.UtcNow;
        var repoPath = ReadString(fm.Fields, "repo_path") ?? "";
        var baseBranch = ReadString(fm.Fields, "base_branch") ?? "";
        // Any value other than "shared", in any letter case, including a missing key, gives
        // PerMember.
        var mode = ParseMode(ReadString(fm.Fields, "worktree_mode"));
        var sharedWorktreePath = ReadString(fm.Fields, "shared_worktree_path");
        // The body is stored with trailing newlines removed, so the newline that serialization may
        // add does not pile up over repeated save and load cycles.
        var notes = fm.Body.TrimEnd('\n');

        var members = new List<ProjectAgent>();
        var membersDir = Path.Combine(dir, "members");
        if (Directory.Exists(membersDir))
        {
            foreach (var file in Directory.EnumerateFiles(membersDir, "*.md").OrderBy(p => p, StringComparer.Ordinal))
            {
                var agentSlug = Path.GetFileNameWithoutExtension(file);
                var md = Frontmatter.Parse(File.ReadAllText(file));
                members.Add(new ProjectAgent(
                    Slug: agentSlug,
                    Name: ReadString(md.Fields, "name") ?? agentSlug,
                    AgentType: ReadString(md.Fields, "agent_type") ?? "",
                    Model: ReadString(md.Fields, "model"),
                    Tools: ReadList(md.Fields, "tools"),
                    SystemPrompt: md.Body.TrimEnd('\n'),
                    WorktreePath: ReadString(md.Fields, "worktree_path") ?? "",
                    WorktreeBranch: ReadString(md.Fields, "worktree_branch") ?? "",
                    LiveAgentId: ParseGuid(ReadString(md.Fields, "live_agent_id")),
                    Extra: ExtraFields(md.Fields, KnownAgentKeys)));
            }
        }

        // The team reuses the project name and the same trimmed body as its Notes, because the
        // store has no separate team fields.
        var team = new ProjectTeam(
            Name: name,
            Description: null,
            Notes: fm.Body.TrimEnd('\n'),
            Agents: members);

        return new StoredProject(slug, name, createdAt, repoPath, baseBranch, mode, sharedWorktreePath, notes, team);
    }

    /// <summary>
    /// The full text goes to a sibling .tmp file first and is only then moved over the target, so
    /// the real file is replaced only once the new text is written.
    /// </summary>
    private static async Task WriteAtomicAsync(string path, string contents, CancellationToken ct)
    {
        var tmp = path + ".tmp";
        await System.IO.File.WriteAllTextAsync(tmp, contents, ct);
        System.IO.File.Move(tmp, path, overwrite: true);
    }

    private static readonly string[] KnownProjectKeys =
        ["name", "created_at", "repo_path", "base_branch", "worktree_mode",
         "shared_worktree_path"];

    private static readonly string[] KnownAgentKeys =
        ["name", "agent_type", "model", "tools", "worktree_path", "worktree_branch", "live_agent_id"];

    private static IReadOnlyDictionary<string, object?> ProjectFields(StoredProject p)
    {
        // created_at uses the round-trip "O" format, which ParseDate reads back with its offset
        // intact.
        var d = new Dictionary<string, object?>
        {
            ["name"] = p.Name,
            ["created_at"] = p.CreatedAt.ToString("O", CultureInfo.InvariantCulture),
            ["repo_path"] = p.RepoPath,
            ["base_branch"] = p.BaseBranch,
            ["worktree_mode"] = p.WorktreeMode == WorktreeMode.Shared ? "shared" : "per_member",
        };
        // An empty shared path is left out of the file, so it loads back as null rather than as an
        // empty string.
        if (!string.IsNullOrEmpty(p.SharedWorktreePath))
            d["shared_worktree_path"] = p.SharedWorktreePath;
        return d;
    }

    private static IReadOnlyDictionary<string, object?> AgentFields(ProjectAgent a)
    {
        var d = new Dictionary<string, object?>
        {
            ["name"] = a.Name,
            ["agent_type"] = a.AgentType,
            ["worktree_path"] = a.WorktreePath,
            ["worktree_branch"] = a.WorktreeBranch,
        };
        // Optional fields are written only when set. On load, a missing tools key becomes an empty
        // list and a missing model becomes null.
        if (!string.IsNullOrWhiteSpace(a.Model)) d["model"] = a.Model;
        if (a.Tools.Count > 0) d["tools"] = a.Tools.ToList();
        if (a.LiveAgentId is { } id) d["live_agent_id"] = id.ToString("D");
        // Preserve unknown frontmatter keys on the way out so we don't drop fields
        // authors added by hand. Known keys we re-emit from the typed model.
        foreach (var (k, v) in a.Extra)
            if (!d.ContainsKey(k)) d[k] = Frontmatter.FromPassThrough(v);
        return d;
    }

    private static string? ReadString(IReadOnlyDictionary<string, object?> f, string key)
        => f.TryGetValue(key, out var v) && v is not null ? v.ToString() : null;

    private static IReadOnlyList<string> ReadList(IReadOnlyDictionary<string, object?> f, string key)
    {
        if (!f.TryGetValue(key, out var v) || v is null) return Array.Empty<string>();
        // A sequence keeps only its non-null items, turned to strings. A single value such as
        // tools: Bash becomes a list with one item.
        if (v is IEnumerable<object?> seq)
            return seq.Where(x => x is not null).Select(x => x!.ToString()!).ToArray();
        return [v.ToString()!];
    }

    /// <summary>Unknown frontmatter keys for pass-through (e.g. shared_agent_id); a list or map as its flow text.</summary>
    private static IReadOnlyDictionary<string, string> ExtraFields(
        IReadOnlyDictionary<string, object?> fields,
        IReadOnlyCollection<string> known)
    {
        var extra = new Dictionary<string, string>();
        foreach (var (k, v) in fields)
        {
            if (known.Contains(k, StringComparer.Ordinal)) continue;
            // Keys whose value is null are not kept in Extra, so they are gone after the next
            // save.
            if (v is null) continue;
            extra[k] = Frontmatter.ToPassThrough(v);
        }
        return extra;
    }

    private static WorktreeMode ParseMode(string? s) =>
        string.Equals(s, "shared", StringComparison.OrdinalIgnoreCase) ? WorktreeMode.Shared : WorktreeMode.PerMember;

    /// <summary>
    /// AssumeUniversal makes a timestamp that has no offset count as UTC instead of local time.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? s)
        => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                                   DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>
    /// This parses the "D" form that AgentFields writes. Any other text, or a missing value, gives
    /// null.
    /// </summary>
    private static Guid? ParseGuid(string? s) => Guid.TryParse(s, out var g) ? g : null;
}
