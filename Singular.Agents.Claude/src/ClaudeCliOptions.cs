namespace Singular.Agents.Claude;

/// <summary>
/// Configuration for launching the Claude Code CLI in stream-json mode.
/// </summary>
/// <param name="ExecutablePath">Path to the claude executable. Defaults to <c>claude</c>
/// resolved via PATH.</param>
/// <param name="Model">Model id (e.g. <c>claude-opus-4-7</c>, <c>claude-sonnet-4-6</c>).</param>
/// <param name="SystemPrompt">Role prompt passed via <c>--append-system-prompt</c>.</param>
/// <param name="WorkingDirectory">Working directory for the spawned process.</param>
/// <param name="McpConfigPath">Optional path to an MCP config JSON; passed as
/// <c>--mcp-config &lt;path&gt;</c>.</param>
/// <param name="AllowedTools">Tool names to permit (e.g. <c>Read</c>, <c>Edit</c>, <c>Bash</c>, <c>mcp__singular__local_chat</c>).</param>
/// <param name="DisallowedTools">Tool names to deny.</param>
/// <param name="ExtraAllowedTools">Additional tool names appended to <paramref name="AllowedTools"/>.
/// Used by agents that ship their own MCP servers (e.g. local_chat) without forcing every
/// base call site to enumerate them. Duplicates of <paramref name="AllowedTools"/> are skipped.</param>
/// <param name="ExtraDisallowedTools">Additional tool names appended to
/// <paramref name="DisallowedTools"/>.</param>
/// <param name="PluginDirectories">Absolute paths to plugin directories to load via
/// <c>--plugin-dir</c>. Each path may contain a .claude-plugin/plugin.json manifest.</param>
/// <param name="PermissionMode">Claude Code permission mode (e.g. <c>bypassPermissions</c>).
/// When null no <c>--permission-mode</c> flag is passed.</param>
public sealed record ClaudeCliOptions(
    string ExecutablePath,
    string Model,
    string SystemPrompt,
    string WorkingDirectory,
    string? McpConfigPath = null,
    IReadOnlyList<string>? AllowedTools = null,
    IReadOnlyList<string>? DisallowedTools = null,
    IReadOnlyList<string>? ExtraAllowedTools = null,
    IReadOnlyList<string>? ExtraDisallowedTools = null,
    IReadOnlyList<string>? PluginDirectories = null,
    string? PermissionMode = null);
