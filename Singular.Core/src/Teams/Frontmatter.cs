namespace Singular.Core.Teams;

using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

/// <summary>
/// A <c>---</c>-delimited YAML frontmatter + Markdown body file. This is
/// the on-disk shape for every team and member file.
///
/// The parser is deliberately lenient about bare Markdown (no frontmatter
/// at all) — in that case <see cref="FrontmatterFile.Fields"/> comes back
/// empty and the whole text is <see cref="FrontmatterFile.Body"/>. A
/// malformed YAML block throws <see cref="FrontmatterException"/> so callers
/// can surface a single clear error rather than a YamlDotNet stack trace.
/// </summary>
public static class Frontmatter
{
    private const string Delimiter = "---";

    public static FrontmatterFile Parse(string text)
    {
        // Normalise CRLF → LF so the scanner below doesn't need two code paths.
        var normalised = text.Replace("\r\n", "\n").Replace('\r', '\n');

        // Only text starting with a "---" line counts as having frontmatter. A leading blank line
        // makes the whole file body.
        if (!normalised.StartsWith(Delimiter + "\n", StringComparison.Ordinal) &&
            normalised != Delimiter)
        {
            // No opening delimiter — plain Markdown, no frontmatter.
            return new FrontmatterFile(new Dictionary<string, object?>(), normalised);
        }

        // Find the closing delimiter. It must be its own line; an inline
        // "---" inside a YAML value is fine (e.g. a horizontal-rule comment)
        // but the fence itself always starts at column 0.
        var searchFrom = Delimiter.Length + 1; // skip the opening "---\n"
        // Starting at index 3 lets the opening fence's newline double as the closing fence's
        // leading one. So "---\n---\nbody" gives close = 3, empty YAML and body "body".
        var close = normalised.IndexOf("\n" + Delimiter + "\n", searchFrom - 1, StringComparison.Ordinal);
        string yaml;
        string body;
        if (close < 0)
        {
            // Empty frontmatter or no terminating fence.
            if (normalised.EndsWith("\n" + Delimiter, StringComparison.Ordinal))
            {
                var end = normalised.Length - (Delimiter.Length + 1);
                yaml = end >= searchFrom ? normalised[searchFrom..end] : "";
                body = "";
            }
            else
            {
                // With no closing fence, the opening "---" stays in the body and no fields are
                // returned.
                return new FrontmatterFile(new Dictionary<string, object?>(), normalised);
            }
        }
        else
        {
            yaml = close >= searchFrom ? normalised[searchFrom..close] : "";
            body = normalised[(close + ("\n" + Delimiter + "\n").Length)..];
        }

        var deser = new DeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        Dictionary<string, object?> fields;
        try
        {
            // Whitespace-only YAML, or YAML that deserializes to null, gives empty fields.
            fields = string.IsNullOrWhiteSpace(yaml)
                ? new Dictionary<string, object?>()
                : deser.Deserialize<Dictionary<string, object?>>(yaml) ?? new Dictionary<string, object?>();
        }
        catch (YamlDotNet.Core.YamlException ex)
        {
            throw new FrontmatterException("Malformed frontmatter: " + ex.Message, ex);
        }

        return new FrontmatterFile(fields, body);
    }

    /// <summary>
    /// Serialise a frontmatter dictionary + body into the on-disk shape.
    /// </summary>
    public static string Serialize(IReadOnlyDictionary<string, object?> frontmatter, string body)
    {
        // With aliases disabled, a value repeated in the dictionary is written out in full rather
        // than as an anchor reference. Null values are omitted, so they read back as absent keys.
        var ser = new SerializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .DisableAliases()
            .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
            .Build();

        // An empty dictionary produces "---\n---\n", which Parse reads back as empty fields.
        var yaml = frontmatter.Count == 0
            ? ""
            : ser.Serialize(frontmatter).TrimEnd('\n');

        // Body is guaranteed to end with a trailing newline so generated
        // output is stable regardless of whether the caller's string had one.
        var normalisedBody = body.Replace("\r\n", "\n").Replace('\r', '\n');
        if (!normalisedBody.EndsWith('\n')) normalisedBody += "\n";

        return yaml.Length == 0
            ? $"---\n---\n{normalisedBody}"
            : $"---\n{yaml}\n---\n{normalisedBody}";
    }

    /// <summary>
    /// A field's value as pass-through text: a scalar as it is, a list or map as its flow text, which
    /// <see cref="FromPassThrough"/> turns back into the list or map.
    /// </summary>
    public static string ToPassThrough(object value) => value is string s
        ? s
        : new SerializerBuilder().JsonCompatible().Build().Serialize(value).TrimEnd('\n');

    public static object FromPassThrough(string text)
    {
        if (!text.StartsWith('[') && !text.StartsWith('{')) return text;
        try
        {
            return new DeserializerBuilder().Build().Deserialize<object>(text) ?? text;
        }
        catch (YamlDotNet.Core.YamlException)
        {
            return text;
        }
    }
}

/// <summary>
/// Parsed frontmatter + body pair. <see cref="Fields"/> is the raw
/// YAML-as-dictionary form — callers pull typed values out of it.
/// </summary>
public sealed record FrontmatterFile(
    IReadOnlyDictionary<string, object?> Fields,
    string Body);

public sealed class FrontmatterException : Exception
{
    public FrontmatterException(string message, Exception? inner = null) : base(message, inner) { }
}
