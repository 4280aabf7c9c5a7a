/*
 * Reads a tracker config.json into a JSON tree and derives the geometry from it, using defaults
 * for fields that are missing, non-numeric or non-finite. Diff rounds a target geometry per unit
 * and keeps only the parameters whose rounded value differs from the loaded one. Apply writes
 * those changes into a deep clone of the root and creates any missing parent objects. Serialize
 * turns a tree back into indented JSON, and Describe lists each change as before → after. The
 * loaded Root and Geometry are never modified.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BallCalibrator.Core;

/// <summary>追踪器字段的修改，路径是JSON里从根开始的属性名序列。</summary>
public sealed record ConfigChange(string[] Path, double Value)
{
    /// <summary>
    /// Dotted form of the path, used in error messages.
    /// </summary>
    public string PathText => string.Join('.', Path);
}

/// <summary>
/// 追踪器 config.json 的读/改/写：只改发生变化的数值节点，其余字段原样保留。
/// </summary>
public sealed class TrackerConfigDocument
{
    private TrackerConfigDocument(string path, JsonObject root, string text)
    {
        Path = path;
        Root = root;
        OriginalText = text;
        // Geometry is read once from the tree at construction and stays fixed afterwards.
        Geometry = ReadGeometry(root);
    }

    public string Path { get; }
    public JsonObject Root { get; }
    public string OriginalText { get; }
    public TrackerGeometry Geometry { get; }

    public static TrackerConfigDocument Load(string path)
    {
        var text = File.ReadAllText(path, System.Text.Encoding.UTF8);
        return new TrackerConfigDocument(path, ParseObject(text), text);
    }

    /// <summary>
    /// A document parsed from text has no file; its Path is null.
    /// </summary>
    public static TrackerConfigDocument Parse(string text)
        => new(null!, ParseObject(text), text);

    private static JsonObject ParseObject(string text)
    {
        // Strict parsing: comments or trailing commas throw, and a root that is not an object
        // throws InvalidDataException.
        var node = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow });
        return node as JsonObject ?? throw new InvalidDataException("配置根节点必须是 JSON 对象");
    }

    /// <summary>缺失的字段用默认值，保证残缺的 config 也能算。</summary>
    public static TrackerGeometry ReadGeometry(JsonObject root)
    {
        var defaults = new TrackerGeometry();
        double N(GeometryParam p) => Number(root, GeometryParams.Info(p).ConfigPath) ?? defaults.Get(p);
        int I(string[] path, int fallback) => Number(root, path) is double d ? (int)System.Math.Round(d) : fallback;
        return new TrackerGeometry
        {
            PitchDeg = N(GeometryParam.Pitch), RollDeg = N(GeometryParam.Roll), YawDeg = N(GeometryParam.Yaw),
            CameraHeight = N(GeometryParam.CameraHeight), ZShift = N(GeometryParam.ZShift),
            XScreen = N(GeometryParam.XScreen), YScreen = N(GeometryParam.YScreen), ZScreen = N(GeometryParam.ZScreen),
            Width = N(GeometryParam.Width), Height = N(GeometryParam.Height),
            XOffset = N(GeometryParam.XOffset), YOffset = N(GeometryParam.YOffset),
            WidthPx = I(["screen", "resolution", "width_px"], defaults.WidthPx),
            HeightPx = I(["screen", "resolution", "height_px"], defaults.HeightPx),
        };
    }

    private static double? Number(JsonObject root, string[] path)
    {
        JsonNode? node = root;
        foreach (var key in path)
        {
            // Returns null if a key is missing or an intermediate node is not an object, including
            // a JSON null.
            if (node is not JsonObject obj || !obj.TryGetPropertyValue(key, out node)) return null;
        }
        // Strings, booleans and non-finite numbers count as absent.
        return node is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : null;
    }

    /// <summary>按追踪器的有效位数取整：角度和米保留四位小数，其余两位。</summary>
    public static double Round(GeometryParam p, double v) => GeometryParams.Info(p).Unit switch
    {
        "°" => System.Math.Round(v, 4, System.MidpointRounding.AwayFromZero),
        "m" => System.Math.Round(v, 4, System.MidpointRounding.AwayFromZero),
        _ => System.Math.Round(v, 2, System.MidpointRounding.AwayFromZero),
    };

    /// <summary>与当前配置的差异；四舍五入会抹掉微小改动，这类候选等于没变。</summary>
    public IReadOnlyList<ConfigChange> Diff(TrackerGeometry target)
    {
        var list = new List<ConfigChange>();
        foreach (var info in GeometryParams.All)
        {
            double current = Geometry.Get(info.Id);
            // For example, a pitch of 1.234567° is rounded to 1.2346 before it is compared.
            double rounded = Round(info.Id, target.Get(info.Id));
            // A target that rounds back to the current value is not reported as a change.
            if (System.Math.Abs(current - rounded) > 1e-9) list.Add(new ConfigChange(info.ConfigPath, rounded));
        }
        return list;
    }

    /// <summary>写回克隆出来的节点树，不改已加载文档，失败不会留下半套内存状态。</summary>
    public JsonObject Apply(IEnumerable<ConfigChange> changes)
    {
        var clone = (JsonObject)Root.DeepClone();
        foreach (var c in changes)
        {
            JsonObject node = clone;
            foreach (var key in c.Path[..^1])
            {
                // Creates a parent only when the key is absent or null.
                node[key] ??= new JsonObject();
                // An existing non-object parent throws; since only the clone was touched, Root is
                // unchanged.
                node = node[key] as JsonObject ?? throw new InvalidDataException(c.PathText + " 的上级不是对象");
            }
            // Replaces only the leaf value; sibling properties keep their content.
            node[c.Path[^1]] = JsonValue.Create(c.Value);
        }
        return clone;
    }

    public static string Serialize(JsonObject root)
        => root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    public static string Describe(IEnumerable<ConfigChange> changes, TrackerGeometry before)
    {
        var sb = new StringBuilder();
        foreach (var c in changes)
        {
            // First throws if a change's path matches no known parameter, so changes should come
            // from Diff.
            var info = GeometryParams.All.First(i => i.ConfigPath.SequenceEqual(c.Path));
            sb.AppendLine($"{info.Label}: {before.Get(info.Id).ToString("0.####", CultureInfo.InvariantCulture)} → {c.Value.ToString("0.####", CultureInfo.InvariantCulture)} {info.Unit}");
        }
        return sb.ToString();
    }
}
