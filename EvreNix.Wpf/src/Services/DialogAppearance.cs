/*
 * Gives dialog windows and their buttons the app theme through keyed resources.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvreNix.Wpf.Services;

internal static class DialogAppearance
{
    internal static void Apply(Window window)
    {
        // Resource references instead of fixed values let these properties follow later changes to
        // the keyed resources.
        window.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");
        window.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        window.SetResourceReference(Control.FontFamilyProperty, "AppFont");
    }

    internal static void Apply(Button button) =>
        button.SetResourceReference(FrameworkElement.StyleProperty, "ActionButtonStyle");
}
