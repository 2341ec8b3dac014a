using System.Text.Json;

namespace Singular.Contracts;

/// <summary>Where an agent runs: a runtime kind ("process" by default) and its settings.</summary>
public sealed record AgentRuntimeSpec(string Kind, IReadOnlyDictionary<string, JsonElement> Settings)
{
    public const string ProcessKind = "process";

    public static AgentRuntimeSpec Process { get; } = new(ProcessKind, new Dictionary<string, JsonElement>());

    public bool IsDefault => Kind == ProcessKind && Settings.Count == 0;

    public static AgentRuntimeSpec Of(string? kind, IReadOnlyDictionary<string, JsonElement>? settings) =>
        string.IsNullOrEmpty(kind) && (settings is null || settings.Count == 0)
            ? Process
            : new(string.IsNullOrEmpty(kind) ? ProcessKind : kind, settings ?? new Dictionary<string, JsonElement>());
}
