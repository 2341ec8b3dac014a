namespace Singular.Core.Projects;

/// <summary>
/// One agent inside a saved project. Persisted as members/&lt;slug&gt;.md on disk:
/// frontmatter holds the worktree location plus Claude Code config (agent_type,
/// model, tools); the body is the agent's system prompt.
///
/// The LiveAgentId field is populated only for members spawned by something other
/// than Singular (today: SharedProjectService from a shared team) with a
/// remote agentId. Per-project-store members always leave it null — they have
/// no Singular-managed AgentEntity.
/// </summary>
public sealed record ProjectAgent(
    string Slug,
    string Name,
    string AgentType,
    string? Model,
    IReadOnlyList<string> Tools,
    string SystemPrompt,
    string WorktreePath,
    string WorktreeBranch,
    Guid? LiveAgentId,
    IReadOnlyDictionary<string, string> Extra);
