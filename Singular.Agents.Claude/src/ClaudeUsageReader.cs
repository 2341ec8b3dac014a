using Singular.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Singular.Agents.Claude;

/// <summary>
/// Pulls the per-model usage out of the SDK's terminal <c>result</c> envelope.
/// The CLI reports two projections: <c>modelUsage</c> (the process's whole-lifetime
/// total, in camelCase) and <c>model_usage_since_last_result</c> (this exchange's
/// delta, in snake_case). Consumption must follow the result stream's boundary:
/// the total applies as-is only to the process's <i>first</i> result — on a live session each
/// later exchange has its own result envelope, and consuming the inherited total every
/// time re-delivers every prior exchange.
/// </summary>
internal sealed class ClaudeUsageReader
{
    // The model the session was asked for: the flat `usage` fallback reports under this
    // name (it carries no per-model breakdown), ahead of an "unknown" placeholder.
    public string? SessionModel { get; set; }

    // The snake_case projection is the per-exchange delta; the camelCase projection is
    // the whole-lifetime total; `usage` is the flat fallback when neither arrived. The
    // total is also remembered, subtracted out of every later result's same-named keys.
    public TurnUsage? Read(JsonObject result)
    {
        var total = ReadModels(result["modelUsage"]);
        var since = ReadModels(result["model_usage_since_last_result"]);
        // An empty since-last-result object still yields a non-null empty list, so it wins over
        // the total and reports nothing for this exchange.
        var models = since?.Values.ToList()
            ?? (total is null ? null : Since(total))
            ?? ReadFlat(result["usage"] as JsonObject, SessionModel);
        // This runs only after Since has used the old _total; updating it first would subtract
        // this result from itself and give zeros. The total is remembered even when the delta was
        // used.
        if (total is not null) _total = total;
        if (models is null) return null;
        // Models with no tokens and no positive cost are dropped. num_turns is cast from long to
        // int.
        return new TurnUsage(
            models.Where(m => m.InputTokens + m.OutputTokens + m.CacheReadTokens + m.CacheWriteTokens > 0 || m.CostMicroUsd > 0).ToList(),
            Long(result["duration_ms"]), Long(result["duration_api_ms"]), (int)Long(result["num_turns"]));
    }

    // What this exchange cost once the previous results are taken back out.
    private List<ModelUsage> Since(Dictionary<string, ModelUsage> total) =>
        total.Values.Select(now => _total.TryGetValue(now.Model, out var before) ? new ModelUsage(
            now.Model,
            Math.Max(0, now.InputTokens - before.InputTokens),
            Math.Max(0, now.OutputTokens - before.OutputTokens),
            Math.Max(0, now.CacheReadTokens - before.CacheReadTokens),
            Math.Max(0, now.CacheWriteTokens - before.CacheWriteTokens),
            now.CostMicroUsd is { } c ? Math.Max(0, c - (before.CostMicroUsd ?? 0)) : null) : now).ToList();

    private Dictionary<string, ModelUsage> _total = new(StringComparer.Ordinal);

    private static Dictionary<string, ModelUsage>? ReadModels(JsonNode? node)
    {
        // A missing or non-object node returns null, so the fallback chain moves on. Entries that
        // aren't objects are skipped.
        if (node is not JsonObject models) return null;
        var byModel = new Dictionary<string, ModelUsage>(StringComparer.Ordinal);
        foreach (var (model, entry) in models)
            if (entry is JsonObject m)
                byModel[model] = new ModelUsage(
                    model,
                    Long(m["inputTokens"]),
                    Long(m["outputTokens"]),
                    Long(m["cacheReadInputTokens"]),
                    Long(m["cacheCreationInputTokens"]),
                    ModelUsage.ToMicroUsd(Double(m["costUSD"])));
        return byModel;
    }

    private static List<ModelUsage>? ReadFlat(JsonObject? usage, string? model) =>
        usage is null ? null : [new(
            string.IsNullOrWhiteSpace(model) ? "unknown" : model!,
            Long(usage["input_tokens"]),
            Long(usage["output_tokens"]),
            Long(usage["cache_read_input_tokens"]),
            Long(usage["cache_creation_input_tokens"]),
            null)];

    /// <summary>
    /// Fractions are truncated. Missing, non-numeric or non-finite values become 0.
    /// </summary>
    private static long Long(JsonNode? node) => (long)(Double(node) ?? 0);

    private static double? Double(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        return value.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : null;
    }
}
