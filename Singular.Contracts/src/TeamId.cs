using System.Text.Json.Serialization;

namespace Singular.Contracts;

/// <summary>
/// A team identifier. Serializes as the bare GUID string (not an object),
/// so the wire/envelope format stays a flat UUID.
/// </summary>
[JsonConverter(typeof(TeamIdJsonConverter))]
public readonly record struct TeamId(Guid Value)
{
    public static TeamId New() => new(Guid.NewGuid());
    /// <summary>
    /// Throws FormatException on malformed text, and Guid.Parse accepts more layouts than "D".
    /// </summary>
    public static TeamId Parse(string s) => new(Guid.Parse(s));
    /// <summary>
    /// "D" gives the hyphenated 36-character form.
    /// </summary>
    public override string ToString() => Value.ToString("D");
}
