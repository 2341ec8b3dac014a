/*
 * Stores teams as plain files under one root. Each team directory holds a team.md and a members
 * folder with one Markdown file per member, all read and written through Frontmatter. Every file
 * is written to a temp file and then moved over the target. A full save also removes member files
 * that are no longer on the team. On load, missing names fall back to slugs, and unrecognised
 * member fields are carried in Extra so a later save writes them out again.
 */
namespace Singular.Core.Teams;

using Microsoft.Extensions.Logging;

/// <summary>
/// File-backed <see cref="ITeamStore"/> — one directory per team, with each
/// member as its own Markdown file, so team roster files can be opened and
/// edited in any editor.
///
/// Layout:
/// <code>
/// {root}/
///   {team-slug}/
///     team.md              # frontmatter (name, description) + body (notes)
///     members/
///       {member-slug}.md   # frontmatter (name, agent_type, model, tools, …) + body (system prompt)
/// </code>
///
/// Writes are atomic (temp file + <see cref="File.Move(string,string,bool)"/>)
/// so partial writes can't corrupt a team. Listing is lenient — a corrupted
/// team is skipped with a warning rather than failing the whole listing.
/// </summary>
public sealed class FileSystemTeamStore : ITeamStore
{
    /// <summary>
    /// Directory that holds one subdirectory per team; the constructor creates it so the first
    /// listing has a directory to enumerate.
    /// </summary>
    private readonly string _root;
    private readonly ILogger<FileSystemTeamStore> _log;

    public FileSystemTeamStore(string root, ILogger<FileSystemTeamStore> log)
    {
        _root = root;
        _log = log;
        Directory.CreateDirectory(_root);
    }

    public string RootPath => _root;

    public Task<IReadOnlyList<StoredTeam>> ListAsync(CancellationToken ct)
    {
        var teams = new List<StoredTeam>();
        // Sorting with an ordinal comparer makes the listing order the same on every platform,
        // whatever order the file system returns entries in.
        foreach (var teamDir in Directory.EnumerateDirectories(_root).OrderBy(p => p, StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            var slug = Path.GetFileName(teamDir);
            try
            {
                // A directory without team.md yields null and is left out without a warning. Only
                // exceptions, such as a FrontmatterException from bad YAML in team.md or in any
                // member file, are logged below, and the remaining teams still load.
                var team = LoadTeam(teamDir, slug);
                if (team is not null) teams.Add(team);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Skipping malformed team at {Dir}", teamDir);
            }
        }
        return Task.FromResult<IReadOnlyList<StoredTeam>>(teams);
    }

    public Task<StoredTeam?> GetAsync(string slug, CancellationToken ct)
    {
        var dir = Path.Combine(_root, slug);
        if (!Directory.Exists(dir)) return Task.FromResult<StoredTeam?>(null);
        // Unlike ListAsync, nothing is caught here, so a malformed team or member file surfaces
        // its exception to the caller; a directory without team.md still returns null.
        return Task.FromResult(LoadTeam(dir, slug));
    }

    public async Task SaveAsync(StoredTeam team, CancellationToken ct)
    {
        var dir = Path.Combine(_root, team.Slug);
        Directory.CreateDirectory(Path.Combine(dir, "members"));

        // team.md is written first; the members directory was created just above, so the member
        // writes below have a place to land.
        await WriteAtomicAsync(
            Path.Combine(dir, "team.md"),
            Frontmatter.Serialize(TeamFields(team), team.Notes),
            ct);

        // Member files whose stem is not in the new roster are deleted before the roster is
        // written. Example: with a.md and b.md on disk and team members a and c, b.md is removed,
        // a.md is rewritten and c.md is created.
        var keep = team.Members.Select(m => m.Slug).ToHashSet(StringComparer.Ordinal);
        var membersDir = Path.Combine(dir, "members");
        foreach (var existing in Directory.EnumerateFiles(membersDir, "*.md"))
        {
            var stem = Path.GetFileNameWithoutExtension(existing);
            if (!keep.Contains(stem)) File.Delete(existing);
        }

        foreach (var m in team.Members)
        {
            await WriteAtomicAsync(
                Path.Combine(dir, "members", m.Slug + ".md"),
                Frontmatter.Serialize(MemberFields(m), m.SystemPrompt),
                ct);
        }
    }

    public Task DeleteTeamAsync(string slug, CancellationToken ct)
    {
        var dir = Path.Combine(_root, slug);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        return Task.CompletedTask;
    }

    public Task SaveMemberAsync(string teamSlug, StoredMember member, CancellationToken ct)
    {
        // Writes or replaces a single member file without touching team.md or the other members;
        // the directory is created in case the team was never saved.
        var dir = Path.Combine(_root, teamSlug, "members");
        Directory.CreateDirectory(dir);
        return WriteAtomicAsync(
            Path.Combine(dir, member.Slug + ".md"),
            Frontmatter.Serialize(MemberFields(member), member.SystemPrompt),
            ct);
    }

    public Task DeleteMemberAsync(string teamSlug, string memberSlug, CancellationToken ct)
    {
        // A missing file is a no-op here, just as a missing directory is in DeleteTeamAsync.
        var path = Path.Combine(_root, teamSlug, "members", memberSlug + ".md");
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private StoredTeam? LoadTeam(string dir, string slug)
    {
        var teamFile = Path.Combine(dir, "team.md");
        if (!File.Exists(teamFile)) return null;

        // A missing name falls back to the directory slug, so a directory "ops" whose frontmatter
        // has no name loads with Name "ops"; member names fall back to the file stem the same way.
        var parsed = Frontmatter.Parse(File.ReadAllText(teamFile));
        var name = ReadString(parsed.Fields, "name") ?? slug;
        var description = ReadString(parsed.Fields, "description");

        var membersDir = Path.Combine(dir, "members");
        var members = new List<StoredMember>();
        if (Directory.Exists(membersDir))
        {
            foreach (var file in Directory.EnumerateFiles(membersDir, "*.md").OrderBy(p => p, StringComparer.Ordinal))
            {
                var memberSlug = Path.GetFileNameWithoutExtension(file);
                var parsedMember = Frontmatter.Parse(File.ReadAllText(file));
                // Serialize always ends the body with a newline, so trimming it on load lets a
                // prompt "abc" round-trip as "abc" instead of gaining a newline; Notes are trimmed
                // the same way below.
                members.Add(new StoredMember(
                    Slug: memberSlug,
                    Name: ReadString(parsedMember.Fields, "name") ?? memberSlug,
                    AgentType: ReadString(parsedMember.Fields, "agent_type") ?? "",
                    Model: ReadString(parsedMember.Fields, "model"),
                    Tools: ReadList(parsedMember.Fields, "tools"),
                    SystemPrompt: parsedMember.Body.TrimEnd('\n'),
                    Extra: ExtraFields(parsedMember.Fields,
                        new[] { "name", "agent_type", "model", "tools" })));
            }
        }

        return new StoredTeam(
            Slug: slug,
            Name: name,
            Description: description,
            Notes: parsed.Body.TrimEnd('\n'),
            Members: members);
    }

    private static async Task WriteAtomicAsync(string path, string contents, CancellationToken ct)
    {
        // The temp file sits beside the target, e.g. planner.md.tmp next to planner.md. The target
        // is only ever replaced by moving a fully written file onto it.
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, contents, ct);
        File.Move(tmp, path, overwrite: true);
    }

    private static IReadOnlyDictionary<string, object?> TeamFields(StoredTeam t)
    {
        var fields = new Dictionary<string, object?>
        {
            ["name"] = t.Name,
        };
        // A blank description is left out of the frontmatter, so it reads back as null.
        if (!string.IsNullOrWhiteSpace(t.Description)) fields["description"] = t.Description;
        return fields;
    }

    private static IReadOnlyDictionary<string, object?> MemberFields(StoredMember m)
    {
        var fields = new Dictionary<string, object?>
        {
            ["name"] = m.Name,
            ["agent_type"] = m.AgentType,
        };
        // agent_type is written even when empty. model and tools are left out when blank or empty,
        // and they load back as null and an empty list.
        if (!string.IsNullOrWhiteSpace(m.Model)) fields["model"] = m.Model;
        if (m.Tools.Count > 0) fields["tools"] = m.Tools.ToList();
        foreach (var (k, v) in m.Extra)
        {
            // A key already set above keeps its built-in value. Other Extra values are restored
            // from pass-through text; e.g. permission_mode = acceptEdits becomes the line
            // permission_mode: acceptEdits, and ExtraFields puts it back into Extra on load.
            if (!fields.ContainsKey(k)) fields[k] = Frontmatter.FromPassThrough(v);
        }
        return fields;
    }

    /// <summary>
    /// Any non-null value is turned into text with ToString, so a numeric or boolean YAML value
    /// still reads as a string; an absent or null value gives null.
    /// </summary>
    private static string? ReadString(IReadOnlyDictionary<string, object?> f, string key)
        => f.TryGetValue(key, out var v) && v is not null ? v.ToString() : null;

    private static IReadOnlyList<string> ReadList(IReadOnlyDictionary<string, object?> f, string key)
    {
        // A scalar becomes a one-item list, e.g. tools: Read gives ["Read"]; null items inside a
        // YAML list are dropped.
        if (!f.TryGetValue(key, out var v) || v is null) return Array.Empty<string>();
        if (v is IEnumerable<object?> en)
        {
            return en.Where(x => x is not null).Select(x => x!.ToString()!).ToArray();
        }
        return new[] { v.ToString()! };
    }

    private static IReadOnlyDictionary<string, string> ExtraFields(
        IReadOnlyDictionary<string, object?> fields, IReadOnlyCollection<string> known)
    {
        var extra = new Dictionary<string, string>();
        foreach (var (k, v) in fields)
        {
            // Keys already mapped to typed StoredMember properties, and null values, are not
            // carried in Extra.
            if (known.Contains(k, StringComparer.Ordinal)) continue;
            if (v is null) continue;
            // A nested map or list is kept as its flow text, which is written back as the same
            // YAML structure.
            extra[k] = Frontmatter.ToPassThrough(v);
        }
        return extra;
    }
}
