/*
 * Tests packing tool folders into gzip-compressed tar bundles, checking their digest and unpacking
 * them, along with manifest validation and the archive entries that are refused. The helpers build
 * bundles by hand with TarWriter and GZipStream, so ToolBundle can be fed archives it would never
 * produce itself, such as entries with escaping paths or symbolic links.
 */
using System.Formats.Tar;
using System.IO.Compression;
using Singular.Tools;

namespace Singular.Tests;

public class ToolBundleTests
{
    /// <summary>
    /// A minimal valid skill manifest, reused as tool.json in the hand-built bundles.
    /// </summary>
    private const string SkillManifest = """
        { "slug": "code-review", "version": "1.0.0", "name": "Code review", "kind": "skill" }
        """;

    private static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "singular-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void Pack_then_unpack_restores_the_files_and_the_digest_verifies()
    {
        var source = NewDir();
        File.WriteAllText(Path.Combine(source, "tool.json"), SkillManifest);
        Directory.CreateDirectory(Path.Combine(source, "skills", "review"));
        File.WriteAllText(Path.Combine(source, "skills", "review", "SKILL.md"), "# Review\nRead the diff.");

        // Pack reads the folder, with tool.json at its root, and returns the bytes together with
        // their digest. VerifyDigest returns normally on a match.
        var packed = ToolBundle.Pack(source);
        ToolBundle.VerifyDigest(packed.Bytes, packed.Digest);

        var target = NewDir();
        var manifest = ToolBundle.Unpack(packed.Bytes, target);
        Assert.Equal("code-review", manifest.Slug);
        Assert.Equal(ToolKind.Skill, manifest.Kind);
        Assert.Equal("# Review\nRead the diff.", File.ReadAllText(Path.Combine(target, "skills", "review", "SKILL.md")));
        // Packing the same unchanged folder twice gives the same digest, so the packed output is
        // deterministic.
        Assert.Equal(packed.Digest, ToolBundle.Pack(source).Digest);
    }

    /// <summary>
    /// Each case breaks one rule: text that is not JSON, a slug with a capital letter and a space,
    /// a two-part version, the kinds plugin and mcp, and an env requirement in lower case.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""{ "slug": "Bad Slug", "version": "1.0.0", "name": "x", "kind": "skill" }""")]
    [InlineData("""{ "slug": "ok", "version": "1.0", "name": "x", "kind": "skill" }""")]
    [InlineData("""{ "slug": "ok", "version": "1.0.0", "name": "x", "kind": "plugin" }""")]
    [InlineData("""{ "slug": "ok", "version": "1.0.0", "name": "x", "kind": "mcp" }""")]
    [InlineData("""{ "slug": "ok", "version": "1.0.0", "name": "x", "kind": "profile", "requires": { "env": ["lower"] } }""")]
    public void Parse_refuses_a_bad_manifest(string json)
    {
        Assert.Throws<ToolFormatException>(() => ToolManifest.Parse(json));
    }

    [Fact]
    public void A_digest_mismatch_is_refused()
    {
        var packed = ToolBundle.PackManifest(ToolManifest.Parse(
            """{ "slug": "ok", "version": "1.0.0", "name": "x", "kind": "profile" }"""));
        // Any digest other than the bundle's own is refused with ToolFormatException. The
        // 64-character string is simply one that does not match.
        Assert.Throws<ToolFormatException>(() => ToolBundle.VerifyDigest(packed.Bytes, new string('0', 64)));
    }

    [Theory]
    [InlineData("../escape.md")]
    [InlineData("/etc/escape.md")]
    [InlineData(".claude-plugin/plugin.json")]
    public void An_entry_path_that_leaves_the_bundle_is_refused(string entryPath)
    {
        // The manifest entry is valid, so the refusal comes only from the second entry. The check
        // below confirms nothing was written beside the target folder.
        var bundle = TarGz(("tool.json", SkillManifest), (entryPath, "x"));
        var target = NewDir();
        Assert.Throws<ToolFormatException>(() => ToolBundle.Unpack(bundle, target));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(target)!, "escape.md")));
    }

    [Fact]
    public void Garbage_and_links_are_refused()
    {
        // Bytes that are not gzip are refused with ToolFormatException.
        Assert.Throws<ToolFormatException>(() => ToolBundle.ReadManifest(new byte[] { 1, 2, 3, 4 }));

        using var tar = new MemoryStream();
        using (var writer = new TarWriter(tar, TarEntryFormat.Ustar, leaveOpen: true))
        {
            // A bundle holding only a symbolic link is refused while its manifest is read.
            writer.WriteEntry(new UstarTarEntry(TarEntryType.SymbolicLink, "skills/link") { LinkName = "/etc/passwd" });
        }
        Assert.Throws<ToolFormatException>(() => ToolBundle.ReadManifest(Gzip(tar.ToArray())));
    }

    /// <summary>
    /// Writes each path and content pair as a regular Ustar file with no path checks, then gzips
    /// the archive.
    /// </summary>
    private static byte[] TarGz(params (string Path, string Content)[] entries)
    {
        using var tar = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the writer is disposed, which is when the
        // writer finishes the archive.
        using (var writer = new TarWriter(tar, TarEntryFormat.Ustar, leaveOpen: true))
        {
            foreach (var (path, content) in entries)
            {
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, path)
                {
                    DataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)),
                });
            }
        }
        return Gzip(tar.ToArray());
    }

    private static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        // The GZipStream is disposed before ToArray so that its final block and footer reach
        // output. leaveOpen keeps output readable afterwards.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
        {
            gzip.Write(data);
        }
        return output.ToArray();
    }
}
