/*
 * Defines capability names as string constants rather than an enum, so new ones need no type
 * change; dotted names group flags under a prefix.
 */
namespace Singular.Contracts;

/// <summary>Well-known capability flags (open strings). Namespace with '.'.</summary>
public static class Capabilities
{
    public const string Conversation = "conversation";
    public const string Streaming = "streaming";
    public const string ToolUse = "tool_use";
    public const string Coding = "coding";
    public const string ClaudeMessages = "claude.messages";
    public const string TeamCoordinator = "team.coordinator";
}
