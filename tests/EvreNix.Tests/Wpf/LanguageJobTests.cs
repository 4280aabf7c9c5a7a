/*
 * Checks the language service over its shipped packs: their order, and that every pack has the
 * same keys as the first. It covers translation of whole and templated strings, saving the choice
 * to a preference file, and falling back to zh-CN when that file is not valid JSON.
 */
using EvreNix.Tests.Core;
using EvreNix.Wpf.Localization;
using Xunit;

namespace EvreNix.Tests.Wpf;

/// <summary>Switching the UI language, over the packs shipped beside the program.</summary>
public class LanguageJobTests
{
    [Fact]
    public void Shipped_packs_switch_translate_templates_and_remember_the_choice()
    {
        using var tmp = new TempDir();
        var preference = tmp.Sub("ui-language.json");
        var service = new LanguageService(preference);
        Assert.Equal(["zh-CN", "zh-TW", "en", "fr", "ja", "es"], service.Languages.Select(p => p.Code));
        var keys = service.Languages[0].Strings.Keys.ToHashSet();
        Assert.All(service.Languages, p => Assert.True(keys.SetEquals(p.Strings.Keys), p.Code));

        service.SelectedLanguage = service.Languages.Single(p => p.Code == "en");
        Assert.Equal("Requires EvreNix 9.2 or later", service.Translate("需要 EvreNix 9.2 或更高版本"));
        Assert.Equal("Unity status: Waiting", service.Translate("Unity 状态：Waiting"));
        // A string with no matching entry comes back unchanged.
        Assert.Equal(@"D:\客户资料\配置.json", service.Translate(@"D:\客户资料\配置.json"));
        Assert.Equal("en", new LanguageService(preference).SelectedLanguage.Code);

        File.WriteAllText(preference, "invalid json");
        Assert.Equal("zh-CN", new LanguageService(preference).SelectedLanguage.Code);
    }
}
