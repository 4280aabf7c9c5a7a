/*
 * Routes user-facing text through a replaceable translator, the identity function by default, and
 * shows message boxes whose text and caption are both translated.
 */
using System.Windows.Forms;

namespace EvreNix.Windows;

public static class UiText
{
    public static Func<string, string> Translator { get; set; } = text => text;

    public static string Get(string text) => Translator(text);

    public static DialogResult Show(
        string text, string caption = "",
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None)
        => MessageBox.Show(Get(text), Get(caption), buttons, icon);
}
