/*
 * Hosts a JSON text editor whose Save button hands the text to the caller's save callback; the
 * window closes with a true result only if that callback returns without throwing, otherwise the
 * exception message appears under the editor.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvreNix.Wpf.Views;
/// <summary>
/// ConfigurationWindow.xaml 的交互逻辑
/// </summary>
public partial class ConfigurationWindow : Window
{
    private readonly Action<string> _save;

    public ConfigurationWindow(string title, string json, Action<string> save)
    {
        InitializeComponent();
        Title = Localization.LanguageService.Current.Translate(title); JsonEditor.Text = json; _save = save;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try { _save(JsonEditor.Text); DialogResult = true; }
        catch (Exception ex) { ErrorText.Text = Localization.LanguageService.Current.Translate(ex.Message); }
    }
}
