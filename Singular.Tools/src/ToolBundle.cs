using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Singular.Tools;

/// <summary>
/// A packed tool is its manifest and, for a skill, every file the skill reads — bundled as a
/// <c>.tar.gz</c>. The container is ustar; the checksum is SHA-256, and a pack carries its own
/// digest so the container, the feed and the publisher all agree on what is being trusted.
/// </summary>
public static partial class ToolBundle
{
    /// <summary>1 MiB cap on the packed <c>.tar.gz</c>.</summary>
    public const int MaxPackedBytes = 1024 * 1024;

    /// <summary>8 MiB cap on the unpacked contents, stopping a zip bomb.</summary>
    public const int MaxUnpackedBytes = 8 * 1024 * 1024;

    /// <summary>Files plus the manifest.</summary>
    public const int MaxEntries = 256;

    /// <summary>The directory a skill's <c>skills/&lt;name&gt;/SKILL.md</c> lives in.</summary>
    public const string SkillsDirectory = "skills";

    /// <summary>Generated when the bundle is handed to the agent, so a bundle may not carry it.</summary>
    public const string PluginManifestDirectory = ".claude-plugin";

    /// <summary>Ignored by an agent launched with <c>--mcp-config</c>, so a bundle may not carry it.</summary>
    public const string McpConfigFileName = ".mcp.json";

    private static readonly string[] IgnoredNames = [".DS_Store", "Thumbs.db", ".git"];

    /// <summary>Packs a directory that holds a <c>tool.json</c>.</summary>
    public static PackedTool Pack(string directory)
    {
        var manifestPath = Path.Combine(directory, "tool.json");
        if (!File.Exists(manifestPath))
        {
            throw new ToolFormatException($"no tool.json in {directory}");
        }
        var manifest = ToolManifest.Parse(File.ReadAllText(manifestPath));

        var payload = CollectPayload(directory);
        CheckPayloadAgainstKind(manifest, [.. payload.Select(p => p.Path)]);

        using var tarStream = new MemoryStream();
        // The writer is disposed before ToArray so its end-of-archive blocks are in the stream;
        // leaveOpen keeps the stream readable afterwards.
        using (var writer = new TarWriter(tarStream, TarEntryFormat.Ustar, leaveOpen: true))
        {
            // The manifest is always written as the first entry; the payload never contains a root
            // tool.json.
            WriteEntry(writer, "tool.json", File.ReadAllBytes(manifestPath));
            // Ordinal sorting makes the entry order independent of how the filesystem enumerates
            // files, which the digest also depends on.
            foreach (var (relative, source) in payload.OrderBy(p => p.Path, StringComparer.Ordinal))
            {
                try
                {
                    WriteEntry(writer, relative, File.ReadAllBytes(source));
                }
                catch (ArgumentException cannotBeStored)
                {
                    throw new ToolFormatException($"entry '{relative}' cannot be stored: {cannotBeStored.Message}", cannotBeStored);
                }
            }
        }

        var packed = Compress(tarStream.ToArray());
        if (packed.Length > MaxPackedBytes)
        {
            throw new ToolFormatException($"the packed bundle is {packed.Length:N0} bytes; the limit is {MaxPackedBytes:N0}");
        }
        return new PackedTool(manifest, packed, ComputeDigest(packed));
    }

    /// <summary>
    /// Packs a manifest that carries no files. Nothing on this machine is read: a pack whose
    /// contents depend on the publisher's filesystem is not the same pack for anyone else.
    /// </summary>
    public static PackedTool PackManifest(ToolManifest manifest)
    {
        if (manifest.Kind == ToolKind.Skill)
        {
            throw new ToolFormatException("a skill carries files, so it has to be packed on a machine and offered (--publish-tool)");
        }

        // Round-trip through the parser: the pack a feed indexes is the pack this implementation reads, not the in-memory one.
        var json = manifest.ToJson();
        // The reparsed manifest, not the caller's, is checked and returned with the pack.
        var reparsed = ToolManifest.Parse(json);
        CheckPayloadAgainstKind(reparsed, []);

        using var tarStream = new MemoryStream();
        using (var writer = new TarWriter(tarStream, TarEntryFormat.Ustar, leaveOpen: true))
        {
            WriteEntry(writer, "tool.json", System.Text.Encoding.UTF8.GetBytes(json));
        }
        var packed = Compress(tarStream.ToArray());
        return new PackedTool(reparsed, packed, ComputeDigest(packed));
    }

    /// <summary>Reads just the manifest out of a packed bundle, without writing anything anywhere.</summary>
    public static ToolManifest ReadManifest(ReadOnlyMemory<byte> packed)
    {
        foreach (var (path, content) in Read(packed))
        {
            // The first tool.json entry found is the one returned.
            if (path == "tool.json")
            {
                return ToolManifest.Parse(System.Text.Encoding.UTF8.GetString(content));
            }
        }
        throw new ToolFormatException("the bundle has no tool.json");
    }

    /// <summary>
    /// Unpacks <paramref name="packed"/> into <paramref name="targetDirectory"/> and returns the
    /// manifest.
    /// </summary>
    public static ToolManifest Unpack(ReadOnlyMemory<byte> packed, string targetDirectory)
    {
        var entries = Read(packed);
        var manifestEntry = entries.FirstOrDefault(e => e.Path == "tool.json")
            ?? throw new ToolFormatException("the bundle has no tool.json");
        var manifest = ToolManifest.Parse(System.Text.Encoding.UTF8.GetString(manifestEntry.Content));
        // tool.json is left out so that a bundle holding only the manifest passes the no-files
        // check for non-skill kinds.
        CheckPayloadAgainstKind(manifest, [.. entries.Select(e => e.Path).Where(p => p != "tool.json")]);

        Directory.CreateDirectory(targetDirectory);
        foreach (var (path, content) in entries)
        {
            // Entries use '/' inside the archive, so they are turned into this platform's
            // separator before resolving.
            var destination = Path.GetFullPath(Path.Combine(targetDirectory, path.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling folder from passing the prefix test: with
            // target /t, an entry resolving to /t-x/f fails, while /t/f passes.
            if (!destination.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDirectory)) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new ToolFormatException($"entry '{path}' would be written outside the bundle directory");
            }
            // Nested entries need their parent folders created first.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.WriteAllBytes(destination, content);
        }
        return manifest;
    }

    /// <summary>
    /// SHA-256 as 64 lower-case hex characters.
    /// </summary>
    public static string ComputeDigest(ReadOnlySpan<byte> packed) => Convert.ToHexStringLower(SHA256.HashData(packed));

    /// <summary>Throws unless <paramref name="packed"/> hashes to <paramref name="expectedDigest"/> (lower-case hex).</summary>
    public static void VerifyDigest(ReadOnlyMemory<byte> packed, string expectedDigest)
    {
        var actual = ComputeDigest(packed.Span);
        // ComputeDigest always yields lower case, and the case-insensitive compare also accepts an
        // upper-case expected digest.
        if (!string.Equals(actual, expectedDigest, StringComparison.OrdinalIgnoreCase))
        {
            throw new ToolFormatException($"bundle digest is {actual}, expected {expectedDigest}");
        }
    }

    private static List<(string Path, string Source)> CollectPayload(string directory)
    {
        var root = Path.GetFullPath(directory);
        var payload = new List<(string, string)>();
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
            // Only the root tool.json is skipped; a nested one is packed as an ordinary file.
            if (relative == "tool.json")
            {
                continue;
            }
            // A name is matched against every path segment, so .git/config is skipped entirely.
            // That happens before CheckEntryPath, which would otherwise reject it.
            if (relative.Split('/').Any(segment => IgnoredNames.Contains(segment, StringComparer.Ordinal)))
            {
                continue;
            }
            CheckEntryPath(relative);
            var info = new FileInfo(file);
            // A link is refused rather than followed, so a bundle holds only bytes read from real
            // files.
            if (info.LinkTarget is not null)
            {
                throw new ToolFormatException($"entry '{relative}' is a link; a bundle carries files only");
            }
            payload.Add((relative, file));
        }
        // The +1 counts the manifest. 255 files give 256 entries and pass; 256 files fail.
        if (payload.Count + 1 > MaxEntries)
        {
            throw new ToolFormatException($"the bundle has {payload.Count + 1} entries; the limit is {MaxEntries}");
        }
        return payload;
    }

    private static void WriteEntry(TarWriter writer, string path, byte[] content)
    {
        using var data = new MemoryStream(content);
        // Fixed mode, epoch time, zero ids and empty names keep the tar bytes the same whoever
        // packs the bundle, so the same files always give the same digest.
        var entry = new UstarTarEntry(TarEntryType.RegularFile, path)
        {
            DataStream = data,
            Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead,
            ModificationTime = DateTimeOffset.UnixEpoch,
            Uid = 0,
            Gid = 0,
            UserName = string.Empty,
            GroupName = string.Empty,
        };
        writer.WriteEntry(entry);
    }

    private static void CheckEntryPath(string path)
    {
        if (Path.IsPathRooted(path) || path.StartsWith('/'))
        {
            throw new ToolFormatException($"entry '{path}' is an absolute path");
        }
        // Only a whole '..' segment is refused; a name like a..b is left to the pattern check.
        if (path.Split('/').Any(segment => segment == ".."))
        {
            throw new ToolFormatException($"entry '{path}' walks out of the bundle with '..'");
        }
        // A plugin manifest directory is generated for the agent, and a bundled MCP config would be
        // ignored silently, so a bundle may carry neither.
        if (path.Split('/')[0] == PluginManifestDirectory)
        {
            throw new ToolFormatException($"entry '{path}': {PluginManifestDirectory}/ is generated when the bundle is handed to the agent, so a bundle may not carry one");
        }
        if (Path.GetFileName(path) == McpConfigFileName)
        {
            throw new ToolFormatException($"entry '{path}': an agent launched with --mcp-config ignores a bundled {McpConfigFileName} silently. Declare the server in a 'kind: mcp' bundle instead");
        }
        if (!ToolPatterns.EntryPath().IsMatch(path))
        {
            throw new ToolFormatException($"entry '{path}' must be a relative path of letters, digits, dots, dashes, underscores and slashes");
        }
    }

    /// <summary>A skill needs its <c>SKILL.md</c>; every other kind carries no files.</summary>
    private static void CheckPayloadAgainstKind(ToolManifest manifest, IReadOnlyList<string> payloadPaths)
    {
        if (manifest.Kind == ToolKind.Skill)
        {
            // At least one file must sit exactly at `skills/<name>/SKILL.md`; other files may lie deeper.
            if (!payloadPaths.Any(p => p.StartsWith("skills/", StringComparison.Ordinal)
                && p.EndsWith("/SKILL.md", StringComparison.Ordinal) && p.Count(c => c == '/') == 2))
            {
                throw new ToolFormatException("kind 'skill' needs at least one skills/<name>/SKILL.md — that is the only shape the agent discovers");
            }
            return;
        }
        if (payloadPaths.Count > 0)
        {
            throw new ToolFormatException($"kind '{manifest.Kind.ToString().ToLowerInvariant()}' carries no files, but the bundle has {payloadPaths.Count} ({payloadPaths[0]})");
        }
    }

    private static byte[] Compress(byte[] tar)
    {
        using var output = new MemoryStream();
        // Disposing the gzip stream writes its footer, so ToArray must come after this block.
        using (var gzip = new GZipStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            gzip.Write(tar);
        }
        return output.ToArray();
    }

    private sealed record Entry(string Path, byte[] Content);
}

/// <summary>
/// A tool's runtime prerequisites — the executables and environment variables it needs.
/// </summary>
public sealed record ToolRequirements(IReadOnlyList<string> Exec, IReadOnlyList<string> Env)
{
    public static readonly ToolRequirements None = new([], []);
}

/// <summary>One MCP server: its name, the command that starts it, and that command's arguments.</summary>
public sealed record McpServerSpec(string Server, string Command, IReadOnlyList<string> Args);
