/*
 * Merges training-mode lists keyed by Name, ignoring case, into a deep copy, so the current object
 * passed in is not modified.
 */
namespace EvreNix.Core.Workspace;

using System.Text.Json.Nodes;

public static class TrainingModeParameters
{
    public static JsonObject Merge(JsonObject? current, JsonObject source, bool replace, bool keepConflicts = false)
    {
        var result = current ?? new JsonObject { ["Modes"] = new JsonArray() };
        var merged = (JsonObject)result.DeepClone();
        var modes = merged["Modes"] as JsonArray ?? throw new InvalidDataException("当前训练模式缺少 Modes 数组。");
        var incoming = source["Modes"] as JsonArray ?? throw new InvalidDataException("旧训练模式缺少 Modes 数组。");
        // Duplicate names on either side would make the matching ambiguous, so both lists are
        // checked before any change.
        if (incoming.GroupBy(Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1) || modes.GroupBy(Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            throw new InvalidDataException("训练模式存在重名，请先明确来源。");
        foreach (var node in incoming)
        {
            var name = Name(node);
            var existing = modes.OfType<JsonObject>().SingleOrDefault(m => Name(m).Equals(name, StringComparison.OrdinalIgnoreCase));
            // Modes that current lacks are appended whole.
            if (existing == null) { modes.Add(node.DeepClone()); continue; }
            // For each key, new keys are added and equal values skipped. A differing value is
            // overwritten when replace is set, kept as it is when keepConflicts is set, and
            // otherwise aborts the merge. For example, current speed 5 and source speed 7 give 7,
            // 5, or an error.
            foreach (var pair in node.AsObject())
            {
                if (!existing.ContainsKey(pair.Key)) { existing[pair.Key] = pair.Value?.DeepClone(); continue; }
                if (JsonNode.DeepEquals(existing[pair.Key], pair.Value)) continue;
                if (replace) existing[pair.Key] = pair.Value?.DeepClone();
                else if (!keepConflicts) throw new InvalidOperationException("训练模式参数冲突：" + name + "/" + pair.Key);
            }
        }
        return merged;
    }
    internal static string Name(JsonNode n) => (n as JsonObject)?["Name"]?.GetValue<string>() is { Length: > 0 } name ? name : throw new InvalidDataException("训练模式缺少名称，不能猜测其对应关系。");
}
