namespace Singular.Tools;

public enum ToolKind
{
    Skill,
    Mcp,
    Profile,
    /// <summary>A profile configures the agent itself.</summary>
    Agent = Profile,
}

/// <summary>A tool.json or a bundle that breaks the tool format.</summary>
public sealed class ToolFormatException(string message, Exception? inner = null) : Exception(message, inner);
