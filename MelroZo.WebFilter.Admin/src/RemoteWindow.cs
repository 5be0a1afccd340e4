using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelroZo.WebFilter.Admin;

/// <summary>
/// Bir masanın uzak oturum penceresi (masa başına tek pencere): oturumu sunucu üzerinden başlatır/durdurur
/// ve durumunu gösterir. Görüntü ve giriş aktarımı masadaki client'ın işidir.
/// </summary>
public sealed class RemoteWindow : Window
{
    private static readonly Dictionary<long, RemoteWindow> Open = new();
    private readonly ServerApiClient _api;
    private readonly long _computerId;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly TextBlock _status = new() { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
    private bool _started;

    private RemoteWindow(long computerId, string displayName, string baseUrl)
    {
        _computerId = computerId;
        _api = new ServerApiClient(baseUrl);
        Title = "Uzaktan — " + displayName;
        Width = 420;
        Height = 200;
        SetResourceReference(BackgroundProperty, "StudioBg");
        _status.SetResourceReference(TextBlock.ForegroundProperty, "StudioText");

        var start = new Button { Content = "Oturumu başlat", Margin = new Thickness(8), Padding = new Thickness(12, 4, 12, 4) };
        var stop = new Button { Content = "Oturumu durdur", Margin = new Thickness(8), Padding = new Thickness(12, 4, 12, 4) };
        start.Click += async (_, _) => await RunAsync(true);
        stop.Click += async (_, _) => await RunAsync(false);
        Content = new StackPanel { Children = { new StackPanel { Orientation = Orientation.Horizontal, Children = { start, stop } }, _status } };

        _timer.Tick += async (_, _) =>
        {
            _timer.Stop();
            await RefreshStatusAsync();
            if (IsVisible) _timer.Start();
        };
        Loaded += (_, _) => _timer.Start();
        Closed += async (_, _) =>
        {
            _timer.Stop();
            Open.Remove(_computerId);
            if (_started)
                try { await _api.StopRemoteAsync(_computerId); } catch { }
        };
    }

    public static void ShowOrFocus(Window owner, long computerId, string displayName, string baseUrl)
    {
        if (Open.TryGetValue(computerId, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }

        var window = new RemoteWindow(computerId, displayName, baseUrl) { Owner = owner };
        Open[computerId] = window;
        window.Show();
    }

    private async Task RunAsync(bool start)
    {
        try
        {
            if (start) await _api.StartRemoteAsync(_computerId);
            else await _api.StopRemoteAsync(_computerId);
            _started = start;
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            _status.Text = (start ? "Oturum başlatılamadı: " : "Oturum durdurulamadı: ") + ex.Message;
        }
    }

    private async Task RefreshStatusAsync()
    {
        try
        {
            var s = await _api.GetRemoteStatusAsync(_computerId);
            _status.Text = (s.AgentOnline ? "Masa çevrimiçi" : "Masa çevrimdışı") + " · " +
                           (s.ViewerConnected ? "oturum açık" : "oturum kapalı") +
                           (string.IsNullOrWhiteSpace(s.Message) ? "" : "\n" + s.Message);
        }
        catch (Exception ex)
        {
            _status.Text = "Durum alınamadı: " + ex.Message;
        }
    }
}
