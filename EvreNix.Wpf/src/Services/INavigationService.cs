/*
 * Attaches a WPF Frame and navigates it to pages chosen by key.
 */
using System.Windows.Controls;

namespace EvreNix.Wpf.Services;

public interface INavigationService
{
    void Attach(Frame frame);
    void Navigate(string pageKey);
}
