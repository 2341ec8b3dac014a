using System.Text.Json;

using Singular.Contracts;

namespace Singular.Core.Persistence;

/// <summary>
/// Serialises an agent's configuration plus its <see cref="AgentRuntimeSpec"/> into the one JSON
/// column. The runtime rides under a reserved key so EF schema stays unchanged (no migration) and
/// agent types that ignore unknown settings pass through untouched. The model-level split is on
/// <see cref="CreateAgentRequest"/>; this is the storage codec only.
/// </summary>
public static class StoredAgentConfig
{
    public const string RuntimeKey = "$runtime";

    public static string Serialize(
        IReadOnlyDictionary<string, JsonElement> config,
        AgentRuntimeSpec runtime)
    {
        // Only the default runtime with no reserved key present keeps the config as is, so those
        // rows carry no "$runtime" entry.
        if (runtime.IsDefault && !config.ContainsKey(RuntimeKey))
        {
            return JsonSerializer.Serialize(config);
        }

        // Any caller-supplied "$runtime" entry is always dropped, so only the runtime argument can
        // set that key.
        var stored = config
            .Where(kv => kv.Key != RuntimeKey)
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        if (!runtime.IsDefault)
        {
            stored[RuntimeKey] = JsonSerializer.SerializeToElement(
                new StoredRuntime(runtime.Kind, runtime.Settings));
        }

        return JsonSerializer.Serialize(stored);
    }

    public static (Dictionary<string, JsonElement> Config, AgentRuntimeSpec Runtime) Deserialize(string json)
    {
        // The JSON literal "null" deserializes to null, so it becomes an empty config.
        var config = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)
            ?? new Dictionary<string, JsonElement>();

        // The reserved key is removed whether or not it is valid, so callers never see it. A
        // missing key or a non-object value means the Process runtime.
        if (!config.Remove(RuntimeKey, out var element) ||
            element.ValueKind != JsonValueKind.Object)
        {
            return (config, AgentRuntimeSpec.Process);
        }

        var stored = JsonSerializer.Deserialize<StoredRuntime>(element);
        return (config, AgentRuntimeSpec.Of(stored?.Kind, stored?.Settings));
    }

    private sealed record StoredRuntime(string? Kind, IReadOnlyDictionary<string, JsonElement>? Settings);
}
