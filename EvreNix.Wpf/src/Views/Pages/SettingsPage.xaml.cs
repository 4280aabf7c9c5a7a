/*
 * Code-behind for the PC pairing card on the settings page, shown only when the pairing agent
 * reports it is available. A one-second timer runs only while the page is loaded and re-reads the
 * agent's state to pick which buttons show and to translate its status key. Each button handler
 * goes through ActAsync, which ignores re-entry, disables the card, and turns a thrown exception
 * into a translation key kept in _feedback for display.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvreNix.Wpf.Localization;
using EvreNix.Wpf.ViewModels;
using EvreNix.Windows;

namespace EvreNix.Wpf.Views.Pages;

public partial class SettingsPage : Page
{
    private readonly PcPairingAgent _pairing;
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Translation key for the last action's outcome. Null shows no text.
    /// </summary>
    private string? _feedback;
    /// <summary>
    /// True while ActAsync runs, so a second click is ignored instead of starting an overlapping
    /// operation.
    /// </summary>
    private bool _busy;

    public SettingsPage(MainViewModel viewModel, PcPairingAgent pairing)
    {
        InitializeComponent();
        DataContext = viewModel;
        _pairing = pairing;

        // With no available agent, no timer or handlers are wired, so RefreshPairing never runs.
        if (!_pairing.Available)
        {
            return;
        }

        PcPairingCard.Visibility = Visibility.Visible;
        PcControllerId.Text = pairing.DeviceId ?? "";
        // Polling keeps the card in step with agent state that changes outside these handlers.
        _refresh.Tick += (_, _) => RefreshPairing();
        Loaded += (_, _) =>
        {
            RefreshPairing();
            _refresh.Start();
        };
        // Stopping on Unloaded keeps the timer from updating a page that is no longer shown.
        // Loaded starts it again.
        Unloaded += (_, _) => _refresh.Stop();
    }

    private static string Text(string key) => LanguageService.Current.Translate(key);

    private void RefreshPairing()
    {
        PcPairStatus.Text = Text(_pairing.StatusKey);
        PcPairedDevice.Text = _pairing.IsPaired ? _pairing.DeviceId : "";
        PcPairedDevice.Visibility = _pairing.IsPaired ? Visibility.Visible : Visibility.Collapsed;
        PcEnrollment.Visibility = _pairing.IsPaired ? Visibility.Collapsed : Visibility.Visible;
        PcEnable.Visibility = _pairing.IsPaired && !_pairing.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        PcPause.Visibility = _pairing.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        // Forget stays offered on a storage error even without a device id, so a broken stored
        // pairing can still be cleared.
        PcForget.Visibility = _pairing.DeviceId != null || _pairing.StatusKey == "PcPairStorageError"
            ? Visibility.Visible : Visibility.Collapsed;
        PcPairFeedback.Text = _feedback is null ? "" : Text(_feedback);
    }

    /// <summary>
    /// PcPairingException's message is used as the key. Network, cancellation and JSON failures
    /// show errorKey, and storage-type failures share one key. Any other exception escapes to the
    /// async void handler.
    /// </summary>
    private async Task ActAsync(Func<Task> action, string errorKey)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        PcPairingCard.IsEnabled = false;
        // Clearing and redrawing before the await shows the disabled card and removes the old
        // message at once.
        _feedback = null;
        RefreshPairing();
        try
        {
            await action();
        }
        catch (PcPairingException exception)
        {
            _feedback = exception.Message;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or OperationCanceledException or JsonException)
        {
            _feedback = errorKey;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or CryptographicException or InvalidOperationException)
        {
            _feedback = "PcPairStorageError";
        }
        finally
        {
            // This runs on success and on failure, so the card is always re-enabled and redrawn
            // with the new feedback.
            _busy = false;
            PcPairingCard.IsEnabled = true;
            RefreshPairing();
        }
    }

    private async void DetectPcController(object sender, RoutedEventArgs e) =>
        await ActAsync(async () =>
        {
            PcControllerId.Text = await _pairing.ReadControllerAsync();
            // This is set only after the read succeeds. ActAsync's final refresh displays it.
            _feedback = "PcPairDetected";
        }, "PcPairHotspotError");

    private async void PairPc(object sender, RoutedEventArgs e) =>
        await ActAsync(async () =>
        {
            await _pairing.PairAsync(PcControllerId.Text, PcPairCode.Password);
            // The code is cleared only after a successful pairing, so a failed attempt keeps it
            // for a retry.
            PcPairCode.Clear();
        }, "PcPairCloudError");

    private async void TogglePcReporting(object sender, RoutedEventArgs e) =>
        await ActAsync(() => _pairing.SetEnabledAsync(!_pairing.IsEnabled), "PcPairStorageError");

    private async void ForgetPcPairing(object sender, RoutedEventArgs e)
    {
        // Any answer but Yes returns before ActAsync, so nothing changes.
        if (MessageBox.Show(Window.GetWindow(this), Text("PcPairForgetConfirm"),
            Text("PcPairTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        await ActAsync(async () =>
        {
            await _pairing.ForgetAsync();
            // The inputs are cleared only once the agent has finished forgetting the pairing.
            PcControllerId.Clear();
            PcPairCode.Clear();
        }, "PcPairStorageError");
    }
}
