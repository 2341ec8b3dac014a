using System.Text.Json;
using System.Text.Json.Serialization;

namespace Singular.Tools;

/// <summary>
/// A Singular tool is a bundle anyone can zip: Claude skills, an MCP server, a native agent profile,
/// or a normal project. <c>tool.json</c> is what makes it something a machine can install, discover
/// and show the user — here is what this adds, here is what to install first, and here is what it
/// will ask permission to do.
/// </summary>
public sealed record ToolManifest(
    string Slug,
    string Version,
    string Name,
    string? Description,
    ToolKind Kind,
    IReadOnlyList<string> Labels,
    IReadOnlyList<string> Grants,
    IReadOnlyList<string> Denies,
    string? PermissionMode,
    ToolRequirements Requires,
    McpServerSpec? Mcp)
{
    public const string FileName = "tool.json";

    /// <summary>
    /// The bridge every agent is given so it can talk to its own team (<c>McpStdioServer</c>).
    /// A tool that declares this name would silently replace that bridge in the same merged
    /// <c>--mcp-config</c>, so a tool may not declare it.
    /// </summary>
    public const string ReservedMcpServerName = "singular-team";

    /// <summary>How many labels one tool may declare. A handful is the point: these become filter chips.</summary>
    public const int MaxLabels = 16;

    /// <summary>A ceiling so a hostile manifest cannot make the argument line enormous.</summary>
    public const int MaxGrants = 64;

    /// <summary>
    /// Snake-case naming maps PermissionMode to permission_mode in both directions. Null
    /// description, permission_mode and mcp are left out when writing, so ToJson output parses back
    /// the same way.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Reads and validates a manifest. Throws <see cref="ToolFormatException"/> on anything wrong —
    /// a manifest shape the installer does not know is a hard stop, not a "best effort".
    /// </summary>
    public static ToolManifest Parse(string json)
    {
        ManifestDto? dto;
        try
        {
            // A document that is just the JSON literal null deserializes to null instead of
            // throwing. That case is caught below.
            dto = JsonSerializer.Deserialize<ManifestDto>(json, SerializerOptions);
        }
        catch (JsonException ex)
        {
            throw new ToolFormatException("tool.json is not valid JSON: " + ex.Message, ex);
        }

        if (dto is null)
        {
            throw new ToolFormatException("tool.json is empty");
        }

        var slug = Required(dto.Slug, "slug");
        if (!ToolPatterns.Slug().IsMatch(slug))
        {
            throw new ToolFormatException(
                $"slug '{slug}' must be kebab-case and at most 64 characters: lower-case letters, digits and hyphens, starting with a letter or digit");
        }

        var version = Required(dto.Version, "version");
        if (!ToolPatterns.Version().IsMatch(version))
        {
            throw new ToolFormatException($"version '{version}' must be semver, e.g. 1.2.0 or 1.2.0-beta.1");
        }

        var name = Required(dto.Name, "name");
        if (name.Length > 100)
        {
            throw new ToolFormatException($"name is {name.Length} characters; the limit is 100");
        }

        if (dto.Description is not null && dto.Description.Length > 200)
        {
            throw new ToolFormatException($"description is {dto.Description.Length} characters; the limit is 200");
        }

        // Kind must be parsed before ParseMcp, because whether an mcp block is allowed depends on
        // it.
        var kind = ParseKind(Required(dto.Kind, "kind"));

        var labels = List(dto.Labels);
        if (labels.Count > MaxLabels)
        {
            throw new ToolFormatException($"a tool may declare at most {MaxLabels} labels; this one declares {labels.Count}");
        }

        foreach (var label in labels)
        {
            if (!ToolPatterns.Label().IsMatch(label))
            {
                throw new ToolFormatException(
                    $"label '{label}' must be kebab-case and at most 32 characters — labels are matched against a machine's own, so they have to be typed the same on both sides");
            }
        }

        var grants = ParseGrants(dto.Grants, "grants");
        var denies = ParseGrants(dto.Denies, "denies");

        var permissionMode = dto.PermissionMode;
        if (permissionMode is not null)
        {
            // One bare token; anything else is rejected rather than silently dropped.
            permissionMode = permissionMode.Trim();
            // The checks run on the trimmed value. A whitespace-only mode becomes empty and is
            // rejected, so the accepted length is 1 to 32 characters.
            if (permissionMode.Length is > 32 or 0 || permissionMode.AsSpan().ContainsAny(' ', ','))
            {
                throw new ToolFormatException($"permission_mode '{dto.PermissionMode}' must be a single bare word");
            }

            // The trimmed value is stored back into the dto because the constructor below reads
            // dto.PermissionMode. For example, " plan " is stored as "plan".
            dto = dto with { PermissionMode = permissionMode };
        }

        var requires = ParseRequirements(dto.Requires);
        var mcp = ParseMcp(dto.Mcp, kind);

        return new ToolManifest(
            slug, version, name, dto.Description?.Trim(), kind, labels, grants, denies,
            dto.PermissionMode, requires, mcp);
    }

    /// <summary>Writes the manifest back out, snake_cased to match <see cref="Parse"/>.</summary>
    public string ToJson()
    {
        // Kind is lower-cased so ParseKind accepts it when the output is read back. A requires
        // block is always written, even when it has no entries.
        var dto = new ManifestDto
        {
            Slug = Slug,
            Version = Version,
            Name = Name,
            Description = Description,
            Kind = Kind.ToString().ToLowerInvariant(),
            Labels = Labels.ToArray(),
            Grants = Grants.ToArray(),
            Denies = Denies.ToArray(),
            PermissionMode = PermissionMode,
            Requires = new RequirementsDto { Exec = Requires.Exec.ToArray(), Env = Requires.Env.ToArray() },
            Mcp = Mcp is null
                ? null
                : new McpDto { Server = Mcp.Server, Command = Mcp.Command, Args = Mcp.Args.ToArray() },
        };

        return JsonSerializer.Serialize(dto, SerializerOptions);
    }

    /// <summary>
    /// Whitespace-only counts as missing. The value returned is trimmed.
    /// </summary>
    private static string Required(string? value, string field)
        => string.IsNullOrWhiteSpace(value)
            ? throw new ToolFormatException($"tool.json is missing '{field}'")
            : value.Trim();

    /// <summary>
    /// Null arrays become empty. Blank entries are dropped, the rest are trimmed, and then
    /// duplicates are removed case-sensitively. For example, ["a", " a ", "", "A"] becomes ["a",
    /// "A"]. Callers check their limits after this step, so duplicates do not count toward them.
    /// </summary>
    private static IReadOnlyList<string> List(string[]? values)
        => values is null
            ? Array.Empty<string>()
            : values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Matching ignores case, so "MCP" is accepted. ToJson always writes the lower-case form.
    /// </summary>
    private static ToolKind ParseKind(string kind) => kind.ToLowerInvariant() switch
    {
        "skill" => ToolKind.Skill,
        "mcp" => ToolKind.Mcp,
        "profile" => ToolKind.Profile,
        _ => throw new ToolFormatException($"kind '{kind}' must be one of skill, mcp, profile"),
    };

    /// <summary>
    /// Grants and denies share these rules. The field name is used only in messages.
    /// </summary>
    private static IReadOnlyList<string> ParseGrants(string[]? values, string field)
    {
        var grants = List(values);
        if (grants.Count > MaxGrants)
        {
            throw new ToolFormatException($"{field} has {grants.Count} entries; the limit is {MaxGrants}");
        }

        foreach (var grant in grants)
        {
            // A comma would smuggle a second entry onto the agent's command line.
            if (grant.Contains(',', StringComparison.Ordinal))
            {
                throw new ToolFormatException(
                    $"{field} entry '{grant}' may not contain a comma — list tools as separate entries, since a comma separates them on the agent's command line");
            }

            if (grant.Length > 200)
            {
                throw new ToolFormatException($"{field} entry is {grant.Length} characters; the limit is 200");
            }
        }

        return grants;
    }

    private static ToolRequirements ParseRequirements(RequirementsDto? dto)
    {
        if (dto is null)
        {
            return ToolRequirements.None;
        }

        var exec = List(dto.Exec);
        foreach (var name in exec)
        {
            if (!ToolPatterns.ExecName().IsMatch(name))
            {
                throw new ToolFormatException($"requires.exec entry '{name}' must be a program name looked up on PATH, not a path");
            }
        }

        var env = List(dto.Env);
        foreach (var name in env)
        {
            // Names only, ever: a bundle is something a user downloads from a stranger, and a value
            // written in it would configure this machine's endpoint and credential.
            if (!ToolPatterns.EnvName().IsMatch(name))
            {
                throw new ToolFormatException(
                    $"requires.env entry '{name}' must be an environment variable NAME (upper-case, digits and underscores). A bundle never carries the value");
            }
        }

        return new ToolRequirements(exec, env);
    }

    private static McpServerSpec? ParseMcp(McpDto? dto, ToolKind kind)
    {
        // The mcp block is required exactly when kind is mcp and is forbidden for every other
        // kind.
        if (kind == ToolKind.Mcp)
        {
            if (dto is null)
            {
                throw new ToolFormatException("kind 'mcp' needs an 'mcp' block declaring the server");
            }
        }
        else if (dto is not null)
        {
            throw new ToolFormatException($"kind '{kind.ToString().ToLowerInvariant()}' must not carry an 'mcp' block");
        }

        if (dto is null)
        {
            return null;
        }

        var server = Required(dto.Server, "mcp.server");
        if (!ToolPatterns.McpServer().IsMatch(server))
        {
            throw new ToolFormatException(
                $"mcp.server '{server}' must be kebab-case and at most 48 characters — it becomes the middle of every tool name the server exposes (mcp__{server}__*)");
        }

        // The comparison ignores case, so a differently cased spelling of the reserved name is
        // refused too.
        if (string.Equals(server, ReservedMcpServerName, StringComparison.OrdinalIgnoreCase))
        {
            throw new ToolFormatException(
                $"mcp.server '{server}' is reserved: it is the team bridge every agent gets, and taking the name would cut the agent off from its own team");
        }

        var command = Required(dto.Command, "mcp.command");
        // Unlike List, args keep their order, duplicates, blank entries and surrounding spaces.
        // Only null entries are dropped.
        var args = dto.Args is null ? Array.Empty<string>() : dto.Args.Where(a => a is not null).Select(a => a!).ToArray();
        if (args.Length > 32)
        {
            throw new ToolFormatException($"mcp.args has {args.Length} entries; the limit is 32");
        }

        return new McpServerSpec(server, command, args);
    }

    /// <summary>
    /// Every field is nullable so that a missing key reaches Required and gets a message naming the
    /// field, rather than a serializer error.
    /// </summary>
    private sealed record ManifestDto
    {
        public string? Slug { get; init; }

        public string? Version { get; init; }

        public string? Name { get; init; }

        public string? Description { get; init; }

        public string? Kind { get; init; }

        public string[]? Labels { get; init; }

        public string[]? Grants { get; init; }

        public string[]? Denies { get; init; }

        public string? PermissionMode { get; init; }

        public RequirementsDto? Requires { get; init; }

        public McpDto? Mcp { get; init; }
    }

    private sealed record RequirementsDto
    {
        public string[]? Exec { get; init; }

        public string[]? Env { get; init; }
    }

    private sealed record McpDto
    {
        public string? Server { get; init; }

        public string? Command { get; init; }

        public string[]? Args { get; init; }
    }
}
