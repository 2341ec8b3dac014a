namespace Singular.Core.Teams;

/// <summary>
/// Persistence seam for teams. The file-system implementation keeps one
/// team per directory under a configured root, each team directory holding
/// a <c>team.md</c> (frontmatter + body) plus one Markdown file per member.
/// </summary>
public interface ITeamStore
{
    Task<IReadOnlyList<StoredTeam>> ListAsync(CancellationToken ct = default);
    Task<StoredTeam?> GetAsync(string slug, CancellationToken ct = default);
    Task SaveAsync(StoredTeam team, CancellationToken ct = default);
    Task DeleteTeamAsync(string slug, CancellationToken ct = default);

    Task SaveMemberAsync(string teamSlug, StoredMember member, CancellationToken ct = default);
    Task DeleteMemberAsync(string teamSlug, string memberSlug, CancellationToken ct = default);

    /// <summary>
    /// Slugify a human name into a URL-safe file-system name (lowercase,
    /// hyphen-separated, no leading dot/underscore).
    /// </summary>
    static string Slugify(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "untitled";
        var sb = new System.Text.StringBuilder(name.Length);
        var prevDash = false;
        foreach (var c in name.Trim().ToLowerInvariant())
        {
            // char.IsLetterOrDigit keeps non-ASCII letters and digits, so slugs are not limited to
            // ASCII.
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
                prevDash = false;
            }
            else if (!prevDash && sb.Length > 0)
            {
                sb.Append('-');
                prevDash = true;
            }
        }
        if (sb.Length > 0 && sb[^1] == '-') sb.Length--;
        // Input with no letters or digits, such as "!!!", also falls back to "untitled".
        return sb.Length == 0 ? "untitled" : sb.ToString();
    }
}
