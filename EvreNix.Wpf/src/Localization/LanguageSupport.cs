/*
 * Loads UI language packs, remembers the chosen one and translates text shown in XAML.
 * LanguageService.Initialize must run before markup using TextExtension or TranslateExtension
 * loads, since both read Current when they build their bindings. Both bind to Revision, so a
 * language switch re-runs their converters and all bound text is translated again.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace EvreNix.Wpf.Localization;

public sealed record LanguagePack(string Code, string Name, Dictionary<string, string> Strings);

public sealed class LanguageService : INotifyPropertyChanged
{
    public static LanguageService Current { get; private set; } = null!;

    public static void Initialize(string preferencePath) => Current = new LanguageService(preferencePath);

    public IReadOnlyList<LanguagePack> Languages { get; }
    private readonly string _preferencePath;

    private LanguagePack _selected;
    public string Revision { get => _selected.Code; }
    public string? PreferenceError { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    private readonly LanguagePack _fallback;
    private List<(Regex Pattern, string Translation)> _patterns = [];

    public LanguageService(string preferencePath)
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "Languages");
        var loaded = new List<LanguagePack>();
        // Files are read in ordinal name order, so when two packs share a code, the pack whose
        // file sorts first is kept.
        foreach (var file in Directory.EnumerateFiles(directory, "*.json").OrderBy(p => p, StringComparer.Ordinal))
        {
            try
            {
                var pack = JsonSerializer.Deserialize<LanguagePack>(File.ReadAllText(file));
                if (pack is not null && !string.IsNullOrWhiteSpace(pack.Code)
                    && !string.IsNullOrWhiteSpace(pack.Name) && pack.Strings is not null && loaded.All(p => p.Code != pack.Code))
                    loaded.Add(pack);
            }
            catch (Exception ex) when (ex is IOException or JsonException) { /* Ignore malformed local packs */ }
        }
        // zh-CN is required because Translate falls back to it.
        _fallback = loaded.FirstOrDefault(p => p.Code == "zh-CN") ?? throw new InvalidDataException("The zh-CN UI language pack is missing.");
        // The known codes lead in this order; OrderBy is stable, so any other packs stay in
        // file-name order after them.
        Languages = loaded.OrderBy(p => p.Code == "zh-CN" ? 0 : p.Code == "zh-TW" ? 1 : p.Code == "en" ? 2 : p.Code == "fr" ? 3 : p.Code == "ja" ? 4 : 5).ToArray();
        _preferencePath = preferencePath;
        var saved = "zh-CN";
        // The file holds the code as a JSON string; a missing, unreadable or unknown code ends up
        // on zh-CN.
        try { if (File.Exists(_preferencePath)) saved = JsonSerializer.Deserialize<string>(File.ReadAllText(_preferencePath)) ?? saved; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { /* Preference is optional; use default */ }
        _selected = loaded.FirstOrDefault(p => p.Code == saved) ?? _fallback;
        BuildPatterns();
    }

    public LanguagePack SelectedLanguage
    {
        get => _selected;
        set
        {
            // Null, the current pack and packs not in Languages are ignored.
            if (value is null || value == _selected || !Languages.Contains(value)) return;
            _selected = value;
            BuildPatterns();
            // The selection and patterns change even if saving fails; the failure is only recorded
            // in PreferenceError.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_preferencePath)!);
                File.WriteAllText(_preferencePath, JsonSerializer.Serialize(value.Code));
                PreferenceError = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { PreferenceError = ex.Message; }
            // A null property name marks every property as changed, which refreshes all Revision
            // bindings.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
    }

    private void BuildPatterns()
    {
        _patterns = [];
        foreach (var pair in _selected.Strings.Where(p => p.Key.Contains("{0}")))
        {
            var escaped = Regex.Escape(pair.Key);
            // Each escaped placeholder becomes a lazy named group, so 'Saved {0} items' turns into
            // 'Saved\ (?<p0>.*?)\ items' before anchoring.
            escaped = Regex.Replace(escaped, @"\\\{(\d+)}", m => $"(?<p{m.Groups[1].Value}>.*?)");
            _patterns.Add((new Regex("^" + escaped + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)), pair.Value));
        }
    }

    public string Translate(string source)
    {
        if (_selected.Strings.TryGetValue(source, out var exact)) return exact;
        // The first matching pattern wins, in the order the dictionary enumerates its entries.
        foreach (var rule in _patterns)
        {
            var match = rule.Pattern.Match(source);
            // Each {n} in the translation gets capture pn, translated when it is itself a key:
            // with 'Saved {0} items' mapped to 'Stored {0} entries', 'Saved 5 items' gives 'Stored
            // 5 entries'.
            if (match.Success) return Regex.Replace(rule.Translation, @"\{(\d+)\}",
                m => { var arg = match.Groups["p" + m.Groups[1].Value].Value; return _selected.Strings.GetValueOrDefault(arg, arg); });
        }
        // Multi-line text is translated line by line, dropping trailing CRs and rejoining with LF.
        if (source.Contains('\n'))
            return string.Join("\n", source.Split('\n').Select(line => Translate(line.TrimEnd('\r'))));
        // A miss falls back to the zh-CN text, then to the source itself.
        return _fallback.Strings.GetValueOrDefault(source, source);
    }
}

public sealed class TextExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    /// <summary>
    /// The bound Revision value is ignored; it only makes a language switch re-run the converter
    /// for Key.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding(nameof(LanguageService.Revision))
        {
            Source = LanguageService.Current,
            Mode = BindingMode.OneWay,
            Converter = new StaticTextConverter(Key)
        }.ProvideValue(serviceProvider);

    private sealed class StaticTextConverter(string key) : IValueConverter
    {
        public object Convert(object value, Type type, object parameter, System.Globalization.CultureInfo culture)
            => LanguageService.Current.Translate(key);
        public object ConvertBack(object value, Type type, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}

public sealed class TranslateExtension : MarkupExtension
{
    public BindingBase Value { get; set; } = null!;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = new DisplayConverter((Value as Binding)?.StringFormat),
            Bindings = { Value, new Binding(nameof(LanguageService.Revision)) { Source = LanguageService.Current } }
        }.ProvideValue(serviceProvider);
    }

    private sealed class DisplayConverter(string? format) : IMultiValueConverter
    {
        public object Convert(object[] values, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returning UnsetValue while the source has no value lets the target use its fallback.
            if (values[0] == DependencyProperty.UnsetValue) return DependencyProperty.UnsetValue;
            // The format is translated first, then the value is inserted, itself translated when
            // it is a string.
            if (format is not null)
                return string.Format(culture, LanguageService.Current.Translate(format),
                    values[0] is string s ? LanguageService.Current.Translate(s) : values[0]);
            return values[0] is string text ? LanguageService.Current.Translate(text) : values[0];
        }
        public object[] ConvertBack(object value, Type[] types, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
