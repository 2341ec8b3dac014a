using System.Text.Json;
using Microsoft.Extensions.Logging;
using Singular.Runtime.Local;
using Singular.Tools;

namespace Singular.Host.Tools;

/// <summary>
/// The host's tool library - the hub catalog, fetched and unpacked into a
/// local cache, digest-keyed so the same bundle is never fetched twice.
/// </summary>
public sealed class ToolCache : IToolLibrary
{
    private readonly ILogger<ToolCache> log;

    public ToolCache(string dataDirectory, ILogger<ToolCache> log)
    {
        this.log = log;
        Root = Path.Combine(dataDirectory, "tools");
    }

    public string Root { get; }

    private string IndexPath => Path.Combine(Root, "applied.json");

    private readonly object _gate = new();

    /// <summary>What this host currently offers its agents, and where on disk each one lives.</summary>
    public IReadOnlyList<InstalledTool> Applied
    {
        get
        {
            // This class only ever replaces the whole list, never changes it. So the lock
            // guards the reference, and a reader keeps the list it got even while a later sync
            // runs.
            lock (_gate) return _applied;
        }
    }

    private IReadOnlyList<InstalledTool> _applied = Array.Empty<InstalledTool>();

    /// <summary>
    /// Restore from the last run, so an agent started before the first sync already has
    /// its tool directories. Anything whose bundle is no longer here is skipped.
    /// </summary>
    public void LoadFromDisk()
    {
        try
        {
            if (!File.Exists(IndexPath)) return;
            List<InstalledTool> loaded = [];
            foreach (IndexEntry entry in ReadIndex(File.ReadAllText(IndexPath)))
            {
                var tool = Read(entry.Digest);
                // The manifest is re-read from the digest directory. Only the assignment flag
                // comes from the index.
                if (tool is not null) loaded.Add(tool with { AssignedOnly = entry.AssignedOnly });
            }
            lock (_gate) _applied = loaded;
            if (loaded.Count > 0) log.LogInformation("Tool library: {Count} tools from the last run", loaded.Count);
        }
        catch (Exception ex)
        {
            // Any failure, malformed JSON included, leaves Applied as it was: empty at startup.
            log.LogWarning(ex, "Could not read the tool cache; starting with none");
        }
    }

    /// <summary>
    /// Make the host offer exactly this catalog: fetch what is missing, unpack it,
    /// drop what is no longer requested. By digest, so a bundle already here is not
    /// downloaded again.
    ///
    /// A tool whose requirements this host does not satisfy is skipped and reported
    /// as such.
    /// </summary>
    public async Task<IReadOnlyList<ToolOutcome>> ApplyAsync(
        IReadOnlyList<(string Slug, string Version, string Digest, string ManifestJson, bool ByAssignment)> snapshot,
        Func<string, CancellationToken, Task<byte[]>> fetch,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Root);
        var outcomes = new List<ToolOutcome>(snapshot.Count);
        // Rebuilt only from this snapshot, so a tool missing from it drops out of Applied and the
        // index.
        List<InstalledTool> installed = new(snapshot.Count);

        foreach (var (slug, version, digest, manifestJson, byAssignment) in snapshot)
        {
            // A per-tool failure becomes an outcome and the loop moves on. Cancellation escapes
            // instead, leaving Applied and the index as they were.
            try
            {
                InstalledTool? tool = Read(digest);
                if (tool is null)
                {
                    byte[] bytes = await fetch(digest, ct);

                    // Verify before unpacking.
                    ToolBundle.VerifyDigest(bytes, digest);

                    // The directory name is the digest itself. Read looks it up that way, and
                    // SaveIndex recovers it with Path.GetFileName.
                    string directory = Path.Combine(Root, digest);
                    ToolManifest manifest = ToolBundle.Unpack(bytes, directory);
                    tool = new InstalledTool(manifest, directory, AssignedOnly: false);
                    log.LogInformation("Tool {Slug} {Version} fetched and unpacked", slug, version);
                }

                // Checked on every apply, cached or fetched, because PATH and variables can differ
                // from when the bundle was unpacked.
                string? unsatisfied = Unsatisfied(tool.Manifest);
                if (unsatisfied is not null)
                {
                    outcomes.Add(new ToolOutcome(slug, digest, Applied: false, unsatisfied));
                    log.LogWarning("Tool {Slug} {Version} skipped: {Reason}", slug, version, unsatisfied);
                    continue;
                }

                // AssignedOnly always comes from the current snapshot, never from the cached copy.
                installed.Add(tool with { AssignedOnly = byAssignment });
                outcomes.Add(new ToolOutcome(slug, digest, Applied: true, ""));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                outcomes.Add(new ToolOutcome(slug, digest, Applied: false, ex.Message));
                log.LogWarning("Tool {Slug} {Version} could not be applied: {Message}", slug, version, ex.Message);
            }
        }

        // Applied is swapped before the index is written, so a failed save does not undo it.
        lock (_gate) _applied = installed;
        SaveIndex(installed);
        return outcomes;
    }

    /// <summary>
    /// The first requirement this host cannot satisfy, or null if all are met.
    /// Programs are checked by name on this host's PATH.
    /// </summary>
    public static string? Unsatisfied(ToolManifest manifest)
    {
        // Programs are checked before variables, and only the first miss is reported.
        foreach (string program in manifest.Requires.Exec)
            if (!OnPath(program)) return program + " is not on PATH";

        // A variable set to an empty string counts as not set.
        foreach (string variable in manifest.Requires.Env)
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
                return variable + " is not set";

        return null;
    }

    private static bool OnPath(string program)
    {
        string? path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path)) return false;

        // Windows resolves a bare "claude" through PATHEXT; elsewhere the name itself.
        var extensions = OperatingSystem.IsWindows()
            ?  (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';',
                StringSplitOptions.RemoveEmptyEntries)
            :  [string.Empty];

        // With PATHEXT ".EXE;.CMD", "claude" is looked for as dir\claude.EXE and then
        // dir\claude.CMD in each PATH directory, in PATH order.
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var ext in extensions)
            {
                try { if (File.Exists(Path.Combine(dir, program + ext))) return true; }
                catch (ArgumentException) { /* a PATH entry with illegal characters: skip it */ }
            }

        return false;
    }

    private InstalledTool? Read(string digest)
    {
        if (digest.Length == 0) return null;
        var directory = Path.Combine(Root, digest);
        var manifestPath = Path.Combine(directory, "tool.json");
        if (!File.Exists(manifestPath)) return null;

        try
        {
            return new InstalledTool(
                ToolManifest.Parse(File.ReadAllText(manifestPath)),
                directory, AssignedOnly: false);
        }
        catch (ToolFormatException ex)
        {
            // A cached directory that no longer reads as a tool is removed and
            // fetched again, rather than offered to an agent.
            log.LogWarning("Cached tool {Digest} is unreadable ({Message}); it will be fetched again",
                digest, ex.Message);
            try { Directory.Delete(directory, recursive: true); } catch { /* best effort */ }
            return null;
        }
    }

    /// <summary>
    /// Web defaults give camelCase names, so entries are written with "digest" and "assignedOnly",
    /// the names ReadIndex looks for.
    /// </summary>
    private static readonly JsonSerializerOptions IndexJson = new(JsonSerializerDefaults.Web);

    // One record per entry, so the old shape (a bare list of digests) still reads:
    // a string element, or an object without assignedOnly.
    private sealed record IndexEntry(string Digest, bool AssignedOnly);

    private static IEnumerable<IndexEntry> ReadIndex(string json)
    {
        // An iterator, so parsing happens when the caller enumerates. A parse error surfaces
        // inside LoadFromDisk's loop and is caught there.
        using var document = JsonDocument.Parse(json);
        // A non-array root yields nothing. Elements of any other shape are skipped.
        if (document.RootElement.ValueKind != JsonValueKind.Array) yield break;
        foreach (var element in document.RootElement.EnumerateArray())
        {
            if (element.ValueKind == JsonValueKind.String) yield return new IndexEntry(element.GetString()!, false);
            else if (element.ValueKind == JsonValueKind.Object &&
                     element.TryGetProperty("digest", out var digest) &&
                     digest.ValueKind == JsonValueKind.String)
            {
                // Only a JSON true counts. A missing property, a string or a number all read as
                // false.
                var assigned = element.TryGetProperty("assignedOnly", out var value) && value.ValueKind == JsonValueKind.True;
                yield return new IndexEntry(digest.GetString()!, assigned);
            }
        }
    }

    private void SaveIndex(IReadOnlyList<InstalledTool> installed)
    {
        try
        {
            var entries = installed.Select(
                t => new IndexEntry(Path.GetFileName(t.Directory), t.AssignedOnly)).ToArray();
            File.WriteAllText(IndexPath, JsonSerializer.Serialize(entries, IndexJson));
        }
        catch (Exception ex)
        {
            // Losing the index costs only the startup restore above.
            log.LogDebug(ex, "Could not write the tool cache index");
        }
    }
}
