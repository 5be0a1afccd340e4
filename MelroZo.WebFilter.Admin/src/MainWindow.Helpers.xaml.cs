/*
 * Collects the admin window's shared helpers: small formatters for throughput, CSV and
 * tab-separated cells, and dash placeholders; a per-computer row model whose setters raise change
 * notifications so the bound age buttons and online indicator redraw; a plain holder for filter
 * toggle states; and the update check. The update check reads _updateBusy and writes
 * _lastUpdateCheckUtc, _pendingUpdate and _updateDismissed, which it shares with the rest of the
 * partial window class. It also drives the update banner, the tray balloon and the server panel's
 * update button.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelroZo.WebFilter.Contracts;
using Forms = System.Windows.Forms;

namespace MelroZo.WebFilter.Admin;

public partial class MainWindow : Window
{
    private static readonly System.Globalization.CultureInfo TrCulture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    private static readonly TimeZoneInfo TurkeyTz = ResolveTurkeyTz();

    /// <summary>
    /// Holds one boolean per filter toggle as plain mutable fields, without change notification.
    /// </summary>
    private sealed class FilterUiSnapshot
    {
        public bool ContentFilter;
        public bool WindowClose;
        public bool BlocklistSocial;
        public bool BlocklistGambling;
        public bool BrowserActive;
        public bool SafeSearch;
        public bool Youtube;
        public bool SafeBrowsing;
        public bool BlockDoh;
        public bool DnsLock;
        public bool Ipv6;
    }

    /// <summary>
    /// The label and brush properties are computed from the backing fields, so each setter also
    /// raises PropertyChanged for those dependent names.
    /// </summary>
    private sealed class AgePcRow : System.ComponentModel.INotifyPropertyChanged
    {
        private int _age;
        private bool _online;

        public string DisplayName { get; set; } = "";
        public string Hostname { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public long FilterComputerId { get; set; }
        public bool Online
        {
            get => _online;
            set
            {
                // Returning early on an unchanged value means an unchanged assignment raises no
                // notifications.
                if (_online == value) return;
                _online = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Online)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OnlineLabel)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OnlineBrush)));
            }
        }

        public int AgeGroupBlockMin
        {
            get => _age;
            set
            {
                if (_age == value) return;
                _age = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AgeGroupBlockMin)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AgeLabel)));
                // Every age button's brushes compare against _age, so a change can move the
                // highlight between any two buttons; all eighteen names are raised.
                NotifyAgeButtons();
            }
        }

        /// <summary>
        /// Zero or negative means no age block; for example, 12 gives "+12 engelli".
        /// </summary>
        public string AgeLabel => _age <= 0 ? "Yaş engeli yok" : $"+{_age} engelli";

        public string OnlineLabel => _online ? "Açık" : "Kapalı";

        /// <summary>
        /// Each read creates a new brush from the current state.
        /// </summary>
        public System.Windows.Media.Brush OnlineBrush =>
            new System.Windows.Media.SolidColorBrush(_online
                ? ColorFromHex("#3DCF8E")
                : ColorFromHex("#E85D5D"));

        public System.Windows.Media.Brush Bg0 => AgeBg(0);
        public System.Windows.Media.Brush Fg0 => AgeFg(0);
        public System.Windows.Media.Brush Br0 => AgeBr(0);
        public System.Windows.Media.Brush Bg3 => AgeBg(3);
        public System.Windows.Media.Brush Fg3 => AgeFg(3);
        public System.Windows.Media.Brush Br3 => AgeBr(3);
        public System.Windows.Media.Brush Bg7 => AgeBg(7);
        public System.Windows.Media.Brush Fg7 => AgeFg(7);
        public System.Windows.Media.Brush Br7 => AgeBr(7);
        public System.Windows.Media.Brush Bg12 => AgeBg(12);
        public System.Windows.Media.Brush Fg12 => AgeFg(12);
        public System.Windows.Media.Brush Br12 => AgeBr(12);
        public System.Windows.Media.Brush Bg16 => AgeBg(16);
        public System.Windows.Media.Brush Fg16 => AgeFg(16);
        public System.Windows.Media.Brush Br16 => AgeBr(16);
        public System.Windows.Media.Brush Bg18 => AgeBg(18);
        public System.Windows.Media.Brush Fg18 => AgeFg(18);
        public System.Windows.Media.Brush Br18 => AgeBr(18);

        /// <summary>
        /// A button is highlighted only when _age equals its value v; _age 7 highlights only the
        /// Bg7/Fg7/Br7 set, and a value such as 5 highlights none.
        /// </summary>
        private System.Windows.Media.Brush AgeBg(int v) =>
            new System.Windows.Media.SolidColorBrush(_age == v
                ? ColorFromHex("#0E5F7A")
                : ColorFromHex("#24303A"));

        private System.Windows.Media.Brush AgeFg(int v) =>
            new System.Windows.Media.SolidColorBrush(_age == v
                ? ColorFromHex("#F4FBFE")
                : ColorFromHex("#D0D8E0"));

        private System.Windows.Media.Brush AgeBr(int v) =>
            new System.Windows.Media.SolidColorBrush(_age == v
                ? ColorFromHex("#3DCF8E")
                : ColorFromHex("#3A4654"));

        private void NotifyAgeButtons()
        {
            foreach (var p in new[]
                     {
                         nameof(Bg0), nameof(Fg0), nameof(Br0),
                         nameof(Bg3), nameof(Fg3), nameof(Br3),
                         nameof(Bg7), nameof(Fg7), nameof(Br7),
                         nameof(Bg12), nameof(Fg12), nameof(Br12),
                         nameof(Bg16), nameof(Fg16), nameof(Br16),
                         nameof(Bg18), nameof(Fg18), nameof(Br18)
                     })
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    private sealed record LogComputerOption(long? Id, string Name);

    internal static string FormatMbps(long bps)
    {
        // Treats bps as bytes per second and converts to megabits: 1,250,000 × 8 / 1,000,000 = 10.
        // Zero or negative gives 0.
        double mbps = bps <= 0 ? 0.0 : bps * 8.0 / 1000000.0;
        // Values under 0.01 print as "0", and others get at most two decimals, so 12,345 gives
        // 0.09876, shown as "0.1". The current culture picks the decimal separator.
        return (mbps < 0.01 ? 0.0 : mbps).ToString("0.##");
    }

    internal static string CsvQuote(string? s)
    {
        // Always wraps the value in quotes and doubles inner quotes, so a"b becomes "a""b" and
        // null becomes "".
        return "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
    }

    internal static string FlattenCell(string? s)
    {
        // Replacing tabs and line breaks one-for-one keeps the value inside a single tab-separated
        // cell.
        return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }

    private void SetChipState(Border b, TextBlock t, bool on)
    {
        // FindResource throws if either resource key cannot be found.
        b.Background = (System.Windows.Media.Brush)(on ? FindResource("StudioAccent") : FindResource("StudioChip"));
        t.Foreground = (System.Windows.Media.Brush)(on ? FindResource("StudioButtonFg") : FindResource("StudioText"));
    }

    internal static string TextOrDash(string? v)
    {
        // Whitespace-only input counts as missing.
        return string.IsNullOrWhiteSpace(v) ? "—" : v.Trim();
    }

    internal static string DateOrDash(DateTime? d)
    {
        if (!d.HasValue)
            return "—";
        // Converts to local time before formatting the date only; a value whose Kind is
        // Unspecified is treated as UTC.
        return d.Value.ToLocalTime().ToString("dd.MM.yyyy");
    }

    private async Task CheckForUpdateAsync(bool silent = false)
    {
        // Does nothing while an update is already running.
        if (_updateBusy)
            return;

        // Set before the await, so the time is recorded even if the check fails.
        _lastUpdateCheckUtc = DateTime.UtcNow;
        var (manifest, available, message) = await RemoteUpdateService.CheckAgainstLocalAsync(default);

        // With silent set, only the main status bar is skipped; the update panel text is always
        // refreshed.
        if (!silent)
            StatusText.Text = message;
        UpdateCheckStatusText.Text = message;

        if (available && manifest != null)
        {
            // A dismissal holds only while the same version is found again, compared
            // case-insensitively; a different version clears the flag and shows the banner.
            bool alreadyDismissed = _updateDismissed && _pendingUpdate != null
                && string.Equals(_pendingUpdate.Version, manifest.Version, StringComparison.OrdinalIgnoreCase);
            _pendingUpdate = manifest;
            if (!alreadyDismissed)
            {
                _updateDismissed = false;
                ShowUpdateBanner(manifest);
                try
                {
                    // Shows the balloon for 6000 ms. Any exception is swallowed, so a tray failure
                    // does not stop the rest of the check.
                    _tray?.ShowBalloonTip(6000, "MelroZo Web Filtre", "Güncelleme var: v" + manifest.Version, Forms.ToolTipIcon.Info);
                }
                catch
                {
                }
            }
            // Shown even when the banner stays dismissed.
            ServerPanelUpdateBtn.Visibility = Visibility.Visible;
        }
        else
        {
            _pendingUpdate = null;
            // The banner stays visible while an update is running.
            if (!_updateBusy)
                UpdateBanner.Visibility = Visibility.Collapsed;
            ServerPanelUpdateBtn.Visibility = Visibility.Collapsed;
        }
    }
}
