namespace Singular.Host.Tools;

/// <summary>The outcome of one tool apply, as reported to the hub.</summary>
/// <param name="Slug">The applied tool's identity.</param>
/// <param name="Digest">The exact version applied — the unit of rollback.</param>
/// <param name="Applied">
/// <c>true</c> for a tool that took effect; <c>false</c> for one that was
/// held back.
/// </param>
/// <param name="Reason">
/// Why it was held back.
/// </param>
public sealed record ToolOutcome(string Slug, string Digest, bool Applied, string Reason);
