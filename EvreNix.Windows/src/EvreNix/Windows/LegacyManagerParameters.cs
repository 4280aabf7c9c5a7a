/*
 * Builds a parameter migration from an old manager's settings onto manager defaults and the
 * current values, leaving out the old startup keys.
 */
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

/// <summary>把旧版 Manager 参数映射到当前结构；只读旧文件，绝不写旧路径。</summary>
public static class LegacyManagerParameters
{
    public static ParameterMigration Plan(JsonObject current, string source, bool replace)
    {
        var legacy = LegacyInstallDetector.ReadManager(source);
        // 已有专属字段时，旧启动开关不再生成第二套真相。
        foreach (var key in new[] { "Apps", "AutoStartWithWindows", "DelayedStartAfterBoot" })
            legacy.Remove(key);
        var result = ConfigurationParameters.Migrate(ConfigurationStore.ManagerDefaults(), current, legacy, replace);
        // Fills any default keys the migrated content still lacks.
        ConfigurationStore.AddMissing(result.Content, ConfigurationStore.ManagerDefaults(), "");
        return result;
    }
}
