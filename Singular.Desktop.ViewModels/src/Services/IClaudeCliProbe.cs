namespace Singular.Desktop.ViewModels.Services;

/// <summary>
/// Locates the locally installed Claude Code CLI, which the preinstalled <c>claude-code</c> agent
/// type relays through (the calling client's Claude subscription). The result drives whether that
/// runtime type is creatable. The probe deliberately lives here rather than on
/// <see cref="IOrchestrationClient"/>: it inspects the local machine, so it is unaffected by the
/// local-vs-remote target switching and stays injectable/testable.
/// </summary>
public interface IClaudeCliProbe
{
    /// <summary>Checks for the Claude Code CLI, resolving its executable and recording its version.</summary>
    Task<ClaudeCliStatus> ProbeAsync(CancellationToken ct = default);
}
