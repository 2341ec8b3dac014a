using Singular.Tools;

namespace Singular.Runtime.Local;

/// <summary>
/// A tool package resolved from the catalog: the parsed <see cref="ToolManifest"/>
/// plus the local directory the catalog unpacked it into (the version's payload
/// root).
/// </summary>
/// <param name="AssignedOnly">
/// True when this tool's version is set in config — a user assignment
/// rather than the catalog default for its type.
/// </param>
public sealed record InstalledTool(ToolManifest Manifest, string Directory, bool AssignedOnly = false);
