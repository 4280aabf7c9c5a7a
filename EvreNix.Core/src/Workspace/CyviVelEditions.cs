/*
 * Describes the three known CyviVel editions and works out which one a legacy source belongs to.
 * It checks a module manifest beside the executable first, then the executable's product name.
 * ValidateSource uses that detection, together with any variant the user confirmed, to reject a
 * migration whose source edition differs from the target release.
 */
namespace EvreNix.Core.Workspace;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed record CyviVelEdition(string Variant, string Company, string Product, string Executable)
{
    public string RegistryPath => @"Software\" + Company + @"\" + Product;
    public string DefaultUserData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", Company, Product);
}

public static class CyviVelEditions
{
    public static readonly IReadOnlyList<CyviVelEdition> All =
    [
        new("pro", "Talrafen Sport Management (Suzhou) Co. Ltd", "Talrafen Digital Tennis System", "CyviVelPro.exe"),
        new("smart", "TelneLor", "DigitalTennisCourt-Smart", "CyviVelSmart.exe"),
        new("norritra", "Nord Ace Ai", "Nord Ace Ai Tennis Court", "CyviVelNorritra.exe")
    ];

    /// <summary>
    /// Matches the variant name exactly; an unknown or null variant throws, and so does a
    /// duplicate.
    /// </summary>
    public static CyviVelEdition Get(string variant) => All.SingleOrDefault(p => p.Variant == variant) ?? throw new InvalidDataException("CyviVel edition is missing or invalid.");

    public static string? Detect(LegacyModuleSource source)
    {
        // A manifest next to the executable takes priority over version info. When it is present
        // it must name a CyviVel module and a known variant, or detection fails.
        if (string.IsNullOrWhiteSpace(source.Executable)) return null;
        var manifest = Path.Combine(Path.GetDirectoryName(source.Executable)!, "module.manifest.json");
        if (File.Exists(manifest))
        {
            LegacyInstallDetector.CheckPath(manifest);
            var manifestObject = StrictJson.Object(File.ReadAllText(manifest));
            if (manifestObject["moduleId"]?.ToString() != "cyvivel") throw new InvalidDataException("Source is not a CyviVel release.");
            // A manifest with a missing or unknown variant throws through Get rather than
            // returning null.
            return Get(manifestObject["variant"]?.ToString()!).Variant;
        }
        if (!File.Exists(source.Executable)) return null;
        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(source.Executable);
        // Without a manifest, the product name is compared case-insensitively, and no match gives
        // null.
        return All.SingleOrDefault(p => string.Equals(p.Product, info.ProductName, StringComparison.OrdinalIgnoreCase))?.Variant;
    }

    public static void ValidateSource(LegacyModuleSource source, ManagedRelease target)
    {
        var targetVariant = Get(target.Variant).Variant;
        var detected = Detect(source);
        // Because && binds tighter than ||, either a detected or a confirmed variant that differs
        // from the target fails.
        if (detected != null && detected != targetVariant || (source.ConfirmedVariant != null && source.ConfirmedVariant != targetVariant))
            throw new InvalidDataException("旧资料型号与目标 CyviVel 不一致；第一阶段不支持跨型号迁移。");
        // When nothing identifies the source, only a pro target is accepted without confirmation.
        if (detected == null && source.ConfirmedVariant == null && targetVariant != "pro") throw new InvalidDataException("无法识别旧资料型号，请在迁移预览中确认来源型号。");
    }
}
