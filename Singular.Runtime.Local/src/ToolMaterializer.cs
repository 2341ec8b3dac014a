using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Singular.Tools;

namespace Singular.Runtime.Local;

/// <summary>
/// Turns the tools an agent selected into the form each runtime consumes: redis (and any other
/// MCP) as real <c>--mcp-config</c> entries, and skills as directory-per-tool plugin roots.
///
/// The runtime never constructs a launch command; it consumes this through the
/// executable's declared contract.
/// </summary>
public static class ToolMaterializer
{
    public const string BundlesConfigKey = "bundles";
    public const string DirectoryName = "tools";

    /// <summary>
    /// <paramref name="config"/> selects tools by slug. A bare <c>tools</c> string stays
    /// Claude's own allow-list; a <c>bundles</c> entry is how an agent holds a
    /// library tool. Absent means everything non-assigned-only,
    /// which is how an agent picks up a newly added tool without editing.
    /// </summary>
    public static MaterializedTools Materialize(
        IToolLibrary? library,
        IReadOnlyDictionary<string, JsonElement> config,
        string scratchDirectory,
        ILogger log)
    {
        if (library is null)
        {
            return MaterializedTools.None;
        }

        var applied = library.Applied;
        if (applied.Count == 0)
        {
            return MaterializedTools.None;
        }

        // No bundles key yields null, which selects every tool not marked assigned-only. A key
        // holding no usable names yields an empty set, which selects nothing, so the method
        // returns None below rather than falling back to everything.
        var wanted = Selected(config);
        var tools = wanted is null
            ? applied.Where(static t => !t.AssignedOnly).ToList()
            : applied.Where(t => wanted.Contains(t.Manifest.Slug)).ToList();

        if (wanted is not null)
        {
            // A tool this machine does not hold is skipped rather than refused: the user and the
            // operator can differ, the agent still starts, and the miss is visible here rather
            // than as missing capability the user cannot account for.
            var held = tools.Select(static t => t.Manifest.Slug).ToHashSet(StringComparer.Ordinal);
            // The missing slugs are sorted ordinally so the warning lists them in the same order
            // on every launch, whatever order the agent gave them in.
            var missing = wanted.Where(s => !held.Contains(s))
                                .OrderBy(static s => s, StringComparer.Ordinal)
                                .ToList();
            if (missing.Count > 0)
            {
                log.LogWarning(
                    "Agent names tools this machine does not hold, which it starts without: {Slugs}",
                    string.Join(", ", missing));
            }
        }

        if (tools.Count == 0)
        {
            return MaterializedTools.None;
        }

        var servers = new List<McpServerSpec>();
        var plugins = new List<string>();
        var grants = new List<string>();
        var denies = new List<string>();
        var modes = new List<(string Slug, string Mode)>();
        var environment = new List<string>();

        foreach (var installed in tools)
        {
            var manifest = installed.Manifest;
            // A failure here drops only this tool. Its grants, denies, mode and environment are
            // added after the switch, so a tool whose plugin copy throws contributes none of them.
            // Files already copied for it may stay in the scratch directory.
            try
            {
                switch (manifest.Kind)
                {
                    case ToolKind.Mcp:
                        var spec = manifest.Mcp;
                        if (spec is not null)
                        {
                            servers.Add(spec);
                        }
                        break;

                    case ToolKind.Skill:
                        plugins.Add(WritePluginDirectory(installed, scratchDirectory));
                        break;

                    case ToolKind.Agent:
                        // Personas need no work at launch: they are
                        // already surfaced raw by the provider, so a name in
                        // `"bundles": ["security-reviewer"]` resolves without anything being
                        // copied.
                        break;
                }

                // Lists are gathered in tool order and deduplicated ordinally at the end. For
                // example, ["Bash","Read"] and ["Read"] give ["Bash","Read"], while "read" and
                // "Read" both survive.
                grants.AddRange(manifest.Grants);
                denies.AddRange(manifest.Denies);
                if (manifest.PermissionMode is { } manifestMode)
                {
                    modes.Add((manifest.Slug, manifestMode));
                }

                // Environment passthrough is additive like every other list this type carries
                // here; the executable's baseline and the runtime's passthrough set own the
                // variables the CLI itself cannot run without, so duplicates collapse and a name
                // the host does not set is simply absent.
                environment.AddRange(manifest.Requires.Env);
            }
            catch (Exception ex)
            {
                // One damaged tool does not keep the agent from coming up without it: the user
                // sees what its tools hold, and the agent still has the rest.
                log.LogWarning(ex, "Tool {Slug} could not be prepared for this agent and was left out", manifest.Slug);
            }
        }

        return new MaterializedTools(
            servers,
            plugins,
            grants.Distinct(StringComparer.Ordinal).ToArray(),
            denies.Distinct(StringComparer.Ordinal).ToArray(),
            AgreedMode(modes, log))
        {
            RequiredEnvironment = environment.Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// An agent's own <c>bundles</c>, whichever boundary each arrived through. The owned column
    /// carries the wire's JSON kind, so `bundles` reaches here as the JSON-encoded list the engine
    /// sends rather than as the comma-separated string a command line allows; both are accepted.
    /// </summary>
    private static HashSet<string>? Selected(IReadOnlyDictionary<string, JsonElement> config)
    {
        if (!config.TryGetValue(BundlesConfigKey, out var value))
        {
            return null;
        }

        // An array keeps only its string entries. Any other JSON kind, such as a number or an
        // object, gives an empty selection, not a null one.
        var names = value.ValueKind switch
        {
            JsonValueKind.Array => value.EnumerateArray()
                                        .Where(static v => v.ValueKind == JsonValueKind.String)
                                        .Select(static v => v.GetString()!.Trim())
                                        .ToArray(),
            JsonValueKind.String => (value.GetString() ?? string.Empty)
                                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            _ => Array.Empty<string>()
        };

        // Blank names are dropped here because array entries are trimmed but not filtered. For
        // example, ["redis", "  "] becomes {"redis"}.
        return names.Where(static s => s.Length > 0).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// The file tree exactly as installed, as the plugin Claude Code reads: skills under
    /// <c>skills/</c>, hooks under <c>hooks/</c>, rules under <c>rules/</c>, each at the path its
    /// own format names.
    /// </summary>
    private static string WritePluginDirectory(InstalledTool tool, string scratchDirectory)
    {
        // The destination is keyed by slug, so two tools sharing a slug write to the same folder.
        // It is deleted first so files removed from the installed tool do not linger from an
        // earlier launch.
        var destination = Path.Combine(scratchDirectory, DirectoryName, tool.Manifest.Slug);
        if (Directory.Exists(destination))
        {
            Directory.Delete(destination, recursive: true);
        }

        Directory.CreateDirectory(destination);

        foreach (var file in Directory.EnumerateFiles(tool.Directory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(tool.Directory, file);
            // The comparison is exact and ordinal on the relative path, so only a root-level
            // tool.json is left out. One in a subfolder is copied.
            if (relative == "tool.json")
            {
                continue;
            }

            var copy = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy, overwrite: true);
        }

        // Written last and always: a skill source may ship its own format metadata, but the
        // launched directory's identity comes from this manifest rather than from whatever a
        // third-party package named itself.
        var manifestDirectory = Path.Combine(destination, ".claude-plugin");
        Directory.CreateDirectory(manifestDirectory);
        File.WriteAllText(
            Path.Combine(manifestDirectory, "plugin.json"),
            JsonSerializer.Serialize(new
            {
                name = tool.Manifest.Slug,
                version = tool.Manifest.Version,
                description = tool.Manifest.Description ?? tool.Manifest.Name
            }, new JsonSerializerOptions { WriteIndented = true }));

        return destination;
    }

    /// <summary>
    /// The mode two tools agree on, or <c>null</c> when they would override each other.
    /// Permission mode is agent-level, not tool-level: inventing precedence between two tools
    /// would be this runtime choosing the agent's autonomy, which it does not hold.
    /// </summary>
    private static string? AgreedMode(IReadOnlyList<(string Slug, string Mode)> modes, ILogger log)
    {
        if (modes.Count == 0)
        {
            return null;
        }

        // Modes are compared case-insensitively and the first spelling seen is returned. For
        // example, "plan" and "Plan" agree and give "plan".
        var distinct = modes.Select(static m => m.Mode).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (distinct.Length == 1)
        {
            return distinct[0];
        }

        log.LogWarning(
            "Tools disagree on a permission mode ({Modes}); none is applied. " +
            "Set one on the agent instead.",
            string.Join(", ", modes.Select(static m => $"{m.Slug}={m.Mode}")));
        return null;
    }
}
