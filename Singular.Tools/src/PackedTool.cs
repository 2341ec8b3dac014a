namespace Singular.Tools;

/// <summary>
/// The result of packing a tool: the manifest the package contains, the package bytes, and
/// their digest.
/// </summary>
public sealed record PackedTool(
    ToolManifest Manifest,
    byte[] Bytes,
    string Digest);
