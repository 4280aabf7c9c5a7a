/*
 * Merges a source configuration into a clone of the current one, or of the defaults when there is
 * none, and reports which paths were applied, which clashed and which the defaults do not know.
 * Keys are checked against the defaults as a template. Nested objects are merged recursively, and
 * /fruitTuning/byId is merged entry by entry using a fixed set of allowed fields.
 */
using System.Text.Json.Nodes;

namespace EvreNix.Core.Workspace;

public sealed record ParameterMigration(JsonObject Content, IReadOnlyList<string> Applied, IReadOnlyList<string> Conflicts, IReadOnlyList<string> Unmapped);

public static class ConfigurationParameters
{
    public static ParameterMigration Migrate(JsonObject defaults, JsonObject? current, JsonObject source, bool replace)
    {
        var result = (JsonObject)(current ?? defaults).DeepClone();
        ConfigurationStore.AddMissing(result, defaults, "");
        var applied = new List<string>();
        var conflicts = new List<string>();
        var unknown = new List<string>();
        // Paths are slash-joined keys from the root: for example, source {"a":{"b":2}} gives the
        // path "/a/b".
        Merge(result, defaults, source, "", current);
        return new(result, applied, conflicts, unknown);

        void Merge(JsonObject target, JsonObject template, JsonObject patch, string prefix, JsonObject? original)
        {
            foreach (var item in patch)
            {
                var path = prefix + "/" + item.Key;
                if (!template.ContainsKey(item.Key)) { unknown.Add(path); continue; }
                if (path == "/fruitTuning/byId" && item.Value is JsonObject groups)
                {
                    var destinationGroups = target[item.Key] as JsonObject ?? [];
                    target[item.Key] = destinationGroups;
                    foreach (var group in groups)
                    {
                        if (group.Value is not JsonObject entries) continue;
                        var destinationEntries = destinationGroups[group.Key] as JsonObject ?? [];
                        var originalEntries = original?[item.Key] as JsonObject;
                        var originalEntry = originalEntries?[group.Key] as JsonObject;
                        foreach (var value in entries.Where(p => new[]{"scaleMultiplier","offsetY","rotationX","rotationY","rotationZ","colorIndex","splashColor"}.Contains(p.Key)))
                        {
                            // A field is written when the original entry lacks it or replace is
                            // set; otherwise a differing value is only recorded as a conflict and
                            // the target keeps its own value.
                            if (originalEntry?.ContainsKey(value.Key) != true || replace) { destinationEntries[value.Key] = value.Value?.DeepClone(); applied.Add(path + "/" + group.Key + "/" + value.Key); }
                            else if (!JsonNode.DeepEquals(destinationEntries[value.Key], value.Value)) conflicts.Add(path + "/" + group.Key + "/" + value.Key);
                        }
                        // Attaches a newly created entries object; an existing one has already
                        // been edited in place.
                        if (destinationGroups[group.Key] == null) destinationGroups[group.Key] = destinationEntries;
                    }
                }
                else if (item.Value is JsonObject patchObject && template[item.Key] is JsonObject templateObject && target[item.Key] is JsonObject targetObject)
                    Merge(targetObject, templateObject, patchObject, path, original?[item.Key] as JsonObject);
                else
                {
                    // Example: current /a = 1, source /a = 2, replace false gives a conflict and
                    // keeps 1; with replace true the path is both a conflict and applied, and 2 is
                    // written.
                    if (original?.ContainsKey(item.Key) == true && !JsonNode.DeepEquals(target[item.Key], item.Value)) { conflicts.Add(path); if (!replace) continue; }
                    target[item.Key] = item.Value?.DeepClone(); applied.Add(path);
                }
            }
        }
    }
}
