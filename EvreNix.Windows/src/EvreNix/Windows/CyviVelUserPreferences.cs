/*
 * Copies chosen registry values for the current user's edition into the workspace
 * preferences.json, adding only names the file does not already hold, and puts a projector
 * password into a separate secure preferences file. A registry name matches either exactly or with
 * "_h" and digits appended, as in BM_frequency_h1234.
 */
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

internal static class CyviVelUserPreferences
{
    /// <summary>
    /// Membership in these three lists decides how each value is converted; names in Integers keep
    /// only int values, and any other kind is skipped.
    /// </summary>
    private static readonly string[] Strings = { "SelectedLanguage", "LastProjectorIP", "ProjectorLastConnectedIP", "Talrafen.FruitChallenge.ThemeId" };
    private static readonly string[] Integers = { "BM_lrOffset", "BM_udOffset", "BM_speedOffset", "BM_frequency", "BM_displayFrequencyBpm", "Talrafen.CinematicCamera.Enabled" };
    private static readonly string[] Floats = { "HDRPDisplayCalibration.Brightness", "HDRPDisplayCalibration.Contrast", "HDRPDisplayCalibration.Saturation" };

    internal static void ExportCurrentUser(TalrafenWorkspace workspace, string variant = "pro")
    {
        using var key = Registry.CurrentUser.OpenSubKey(CyviVelEditions.Get(variant).RegistryPath);
        if (key == null) return;
        var path = workspace.PathFor("data", "CyviVel", "preferences.json");
        JsonObject preferences = File.Exists(path) ? StrictJson.Object(File.ReadAllText(path)) : new JsonObject();
        var names = key.GetValueNames();
        // 稳定名称优先；发布者可能追加的相似字段必须数量唯一，避免误认字段语义。
        foreach (var expected in Strings.Concat(Integers).Concat(Floats))
        {
            if (preferences.ContainsKey(expected)) continue;
            // Example: for BM_frequency, "BM_frequency_h1234" matches but "BM_frequency_h12x" and
            // "BM_frequencyX" do not.
            var matches = names.Where(name => name == expected || name.StartsWith(expected + "_h", StringComparison.Ordinal) &&
                name[(expected.Length + 2)..].All(char.IsDigit)).ToArray();
            if (matches.Length > 1) throw new InvalidDataException("旧偏好有多个来源：" + expected);
            if (matches.Length == 0) continue;
            var raw = key.GetValue(matches[0]);
            // Binary values are decoded as UTF-8 with trailing NUL characters trimmed.
            if (Strings.Contains(expected)) preferences[expected] = raw is byte[] b ? Encoding.UTF8.GetString(b).TrimEnd('\0') : raw?.ToString();
            else if (raw is int value)
            {
                if (Floats.Contains(expected))
                {
                    // The float arrives as its raw 32-bit pattern, so 1065353216 becomes 1.0; NaN
                    // and infinities are dropped.
                    var f = BitConverter.Int32BitsToSingle(value);
                    if (float.IsFinite(f)) preferences[expected] = f;
                }
                else preferences[expected] = value;
            }
        }
        const string credential = "ProjectorLastConnectedPassword";
        // SingleOrDefault throws if more than one name matches; unlike the names above, any suffix
        // after "_h" is accepted here.
        var rawCredentialName = names.SingleOrDefault(name => name == credential || name.StartsWith(credential + "_h", StringComparison.Ordinal));
        if (rawCredentialName != null)
        {
            var rawCredential = key.GetValue(rawCredentialName);
            var password = rawCredential is byte[] credentialBytes ? Encoding.UTF8.GetString(credentialBytes).TrimEnd('\0') : rawCredential?.ToString();
            var secure = workspace.PathFor("data", "CyviVel", "secure", "preferences.json");
            // An existing secure file is left as it is, so a later export never replaces a stored
            // password.
            if (!File.Exists(secure))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(secure)!);
                TalrafenWorkspace.AtomicWrite(secure, new JsonObject { [credential] = password }.ToJsonString(), true);
            }
        }
        if (preferences.Count > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            TalrafenWorkspace.AtomicWrite(path, preferences.ToJsonString(), true);
        }
    }
}
