/*
 * Handles parts of the admin window's settings panel: DNS lock and preset selection, the client
 * password box, blocklist status text and refresh, IP log export, listen address saving, and the
 * temperature panel. Handlers copy the user's choice into window fields such as _tempLiveMode,
 * _tempIconView and _tempReportDays, restyle tabs through the Apply*Ui methods using theme
 * brushes, and then load fresh data through _api. Computers come from _computers and are filtered
 * and sorted into _tempView; report rows go into _tempReportRows. Flags _suppressTempMonUi and
 * _suppressMasterFilterUi stop change handlers from reacting while the code itself sets control
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelroZo.WebFilter.Contracts;
using WinForms = System.Windows.Forms;

namespace MelroZo.WebFilter.Admin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Splits on commas, semicolons and whitespace, lowercases, adds a missing leading dot and
    /// removes duplicates, so "EXE; .zip exe" gives ".exe" and ".zip". A lone "." is dropped by the
    /// length check, and null or blank input gives an empty list.
    /// </summary>
    private static List<string> ParseBlockedExtensionsInput(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return [];
        return raw.Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(e =>
            {
                e = e.Trim().ToLowerInvariant();
                return e.StartsWith('.') ? e : "." + e;
            })
            .Where(e => e.Length > 1)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The two controls are synced only when the checkbox toggles, so the value is read from
    /// whichever one is visible. Blank input returns null, and any other value is trimmed, so
    /// leading and trailing spaces in a password are lost.
    /// </summary>
    private string? GetClientPasswordInput()
    {
        var raw = ShowClientPassword.IsChecked == true ? ClientPasswordTextBox.Text : ClientPasswordBox.Password;
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    /// <summary>
    /// Both controls are cleared so a later toggle cannot copy an old value back into the visible
    /// one.
    /// </summary>
    private void ClearClientPasswordInput()
    {
        ClientPasswordBox.Password = "";
        ClientPasswordTextBox.Text = "";
    }

    /// <summary>
    /// The text is copied across before the controls swap visibility, so typed characters carry
    /// over. The hidden control keeps a stale copy until the next toggle.
    /// </summary>
    private void ShowClientPassword_Changed(object sender, RoutedEventArgs e)
    {
        if (ShowClientPassword.IsChecked == true)
        {
            ClientPasswordTextBox.Text = ClientPasswordBox.Password;
            ClientPasswordBox.Visibility = Visibility.Collapsed;
            ClientPasswordTextBox.Visibility = Visibility.Visible;
            ClientPasswordTextBox.Focus();
        }
        else
        {
            ClientPasswordBox.Password = ClientPasswordTextBox.Text;
            ClientPasswordTextBox.Visibility = Visibility.Collapsed;
            ClientPasswordBox.Visibility = Visibility.Visible;
            ClientPasswordBox.Focus();
        }
    }

    /// <summary>
    /// While _suppressMasterFilterUi is set, the DNS fields keep their current enabled state.
    /// </summary>
    private void DnsLockEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressMasterFilterUi)
            return;
        UpdateDnsLockFields();
    }

    private void UpdateDnsLockFields()
    {
        // Checked events can fire during XAML initialization, before all named controls are
        // assigned, so the method returns until every field exists.
        if (DnsPresetBox == null || DnsPrimaryBox == null || DnsSecondaryBox == null || DnsLockEnabled == null)
            return;
        var on = DnsLockEnabled.IsChecked == true;
        DnsPresetBox.IsEnabled = on;
        DnsPrimaryBox.IsEnabled = on;
        DnsSecondaryBox.IsEnabled = on;
    }

    /// <summary>
    /// Each item's Tag holds the preset id that GetSelectedDnsPreset reads back. Selecting the
    /// default at the end raises SelectionChanged, which fills the primary and secondary boxes.
    /// </summary>
    private void PopulateDnsPresets()
    {
        DnsPresetBox.Items.Clear();
        foreach (var p in DnsPresetCatalog.All)
        {
            DnsPresetBox.Items.Add(new ComboBoxItem { Content = p.Title, Tag = p.Id, Foreground = (Brush)FindResource("StudioText") });
        }

        SelectDnsPreset("cloudflare_family");
    }

    private void SelectDnsPreset(string? preset)
    {
        // Null falls back to "cloudflare_family". A tag that no item matches selects the first
        // item, and an empty combo stays unselected, but the hint is refreshed either way.
        preset = (preset ?? "cloudflare_family").Trim().ToLowerInvariant();
        foreach (var item in DnsPresetBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag as string, preset, StringComparison.OrdinalIgnoreCase))
            {
                DnsPresetBox.SelectedItem = item;
                UpdateDnsFilterHint();
                return;
            }
        }

        if (DnsPresetBox.Items.Count > 0)
            DnsPresetBox.SelectedIndex = 0;
        UpdateDnsFilterHint();
    }

    private string GetSelectedDnsPreset()
    {
        // Returns the default id when nothing is selected or the tag is not a string.
        if (DnsPresetBox.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            return tag;
        return "cloudflare_family";
    }

    private void DnsPresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DnsPrimaryBox == null || DnsSecondaryBox == null)
            return;
        var preset = GetSelectedDnsPreset();
        // The hint is refreshed before the custom check so the custom preset also shows its hint,
        // while the user's typed IPs stay untouched.
        UpdateDnsFilterHint();
        if (preset == "custom")
            return;
        var entry = DnsPresetCatalog.Find(preset);
        if (entry != null && entry.Id != "custom")
        {
            // Choosing any catalog preset other than custom overwrites both IP boxes with the
            // preset's addresses.
            DnsPrimaryBox.Text = entry.Primary;
            DnsSecondaryBox.Text = entry.Secondary;
        }
    }

    private void UpdateDnsFilterHint()
    {
        if (DnsFilterHint == null)
            return;
        // The hint has four lines: the title, the IP pair (or "Ozel IP" for custom), the enabled
        // filter categories joined by " · " ("Filtre yok" when none is set), and the catalog
        // summary. An id not found in the catalog clears the hint.
        var entry = DnsPresetCatalog.Find(GetSelectedDnsPreset());
        if (entry == null)
        {
            DnsFilterHint.Text = "";
            return;
        }

        var parts = new List<string>();
        if (entry.AdultFilter)
            parts.Add("Yetiskin/porn");
        if (entry.MalwareFilter)
            parts.Add("Zararli/phishing");
        if (entry.AdsFilter)
            parts.Add("Reklam/izleyici");
        if (parts.Count == 0)
            parts.Add("Filtre yok");

        var dns = entry.Id == "custom" ? "Ozel IP" : $"{entry.Primary} / {entry.Secondary}";
        DnsFilterHint.Text = $"{entry.Title}\n{dns}\nFiltre: {string.Join(" · ", parts)}\n{entry.FiltersSummary}";
    }

    /// <summary>
    /// Tries the Windows zone id first, then the IANA id, and falls back to the machine's local
    /// zone when neither is found.
    /// </summary>
    private static TimeZoneInfo ResolveTurkeyTz()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
        }
        catch
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
            }
            catch
            {
                return TimeZoneInfo.Local;
            }
        }
    }

    private static DateTime ToTurkey(DateTime utc)
    {
        // An Unspecified value is treated as UTC, a Local value is converted to UTC, and a UTC
        // value stays as is. For example, 10:00 Unspecified is read as 10:00 UTC and shows as
        // 13:00 in a UTC+3 zone.
        var asUtc = utc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : utc.ToUniversalTime();
        return TimeZoneInfo.ConvertTimeFromUtc(asUtc, TurkeyTz);
    }

    private static string FormatTurkey(DateTime utc) =>
        ToTurkey(utc).ToString("dd.MM.yyyy HH:mm", TrCulture);

    /// <summary>
    /// Builds the blocklist status text. The timestamp and site count come from the
    /// BlocklistSocial* fields whether the social list, the gambling list or both are enabled.
    /// </summary>
    private static string FormatBlocklistHint(SettingsDto s)
    {
        var social = s.BlocklistSocialEnabled;
        var gambling = s.BlocklistGamblingEnabled;
        if (!social && !gambling)
            return "Kapalı. Yetişkin ve/veya kumar kutusunu açıp kaydedin; sunucu GitHub listelerini indirir (6 saatte bir).";

        var parts = new List<string>();
        if (social)
            parts.Add("yetişkin");
        if (gambling)
            parts.Add("kumar");
        var kinds = string.Join(" + ", parts);

        // A missing or unparseable timestamp means the first download has not happened yet.
        // RoundtripKind keeps a "Z" suffix or offset, so the ToUniversalTime call below converts
        // correctly.
        if (string.IsNullOrWhiteSpace(s.BlocklistSocialUpdatedUtc) ||
            !DateTime.TryParse(s.BlocklistSocialUpdatedUtc, null, DateTimeStyles.RoundtripKind, out var last))
        {
            return "Açık (" + kinds + ") — ilk indirme bekleniyor… Kaydet veya «Listeyi şimdi güncelle».";
        }

        var lastUtc = last.ToUniversalTime();
        // The next run is shown as the last update plus six hours, so an update at 09:30 UTC gives
        // 15:30 UTC, with both times formatted in Turkey time.
        var nextUtc = lastUtc.AddHours(6);
        var count = s.BlocklistSocialCount.ToString("N0", TrCulture);
        return $"{count} site ({kinds}) · {FormatTurkey(lastUtc)} güncellendi.\n" +
               $"Sonraki otomatik güncelleme {FormatTurkey(nextUtc)}.\n" +
               "Yanlış engellenen siteyi bildirimden «İzin ver» ile izinli listeye ekleyebilirsiniz.";
    }

    private async void RefreshBlocklist_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null) return;
        // The check reads the checkboxes, not the saved settings, so unsaved ticks pass it; the
        // save below then stores them.
        if (BlocklistSocialEnabled.IsChecked != true && BlocklistGamblingEnabled.IsChecked != true)
        {
            MessageBox.Show("Önce yetişkin ve/veya kumar listesini açıp Kaydet'e basın.");
            return;
        }

        try
        {
            StatusText.Text = "Ayarlar kaydediliyor...";
            // Settings are saved before the refresh so the server sees the enabled lists when it
            // downloads them.
            await SaveSettingsCoreAsync();
            StatusText.Text = "Engel listesi güncelleniyor...";
            await _api.RefreshBlocklistAsync();
            StatusText.Text = "Engel listesi güncellendi.";
            await SafeRefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Liste güncellenemedi");
        }
    }

    private void BrowseExportPath_Click(object sender, RoutedEventArgs e)
    {
        using var dlg = new WinForms.FolderBrowserDialog
        {
            Description = "IP log CSV / TXT klasörü",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        // The dialog opens at the current path only when that folder exists.
        var cur = ExportPathBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(cur) && System.IO.Directory.Exists(cur))
            dlg.SelectedPath = cur;
        if (dlg.ShowDialog() == WinForms.DialogResult.OK)
            ExportPathBox.Text = dlg.SelectedPath;
    }

    private async void ExportLogsNow_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null)
            return;
        try
        {
            // When a path is typed, it is written into the server settings with auto-export
            // switched on before the export is requested.
            if (!string.IsNullOrWhiteSpace(ExportPathBox.Text))
            {
                var s = await _api.GetSettingsAsync();
                s.IpLogExportPath = ExportPathBox.Text.Trim();
                s.IpLogAutoExport = true;
                await _api.SaveSettingsAsync(s);
            }

            var path = await _api.ExportLogsAsync();
            StatusText.Text = "İp log dışa aktarıldı: " + path;
            // An empty result, or one containing the "(yeni kayit yok)" marker, shows the
            // no-new-records message; any other result reports that CSV and TXT were written.
            MessageBox.Show(string.IsNullOrWhiteSpace(path) || path.Contains("(yeni kayit yok)", StringComparison.OrdinalIgnoreCase)
                    ? "Yeni kayıt yok (hepsi daha önce arşivlenmiş olabilir).\n\n" + path
                    : "CSV + TXT yazıldı.\n\n" + path, "Dışarı aktar");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Dışarı aktarma hatası");
        }
    }

    private async void SaveListen_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null)
            return;
        // Unparseable text falls back to port 33333. The range is not checked here.
        if (!int.TryParse(ListenPortBox.Text, out var port))
            port = 33333;
        try
        {
            await _api.SaveServerConfigAsync(new ServerConfigDto
            {
                ListenIp = ListenIpBox.Text.Trim(),
                ListenPort = port
            });
            StatusText.Text = "Dinleme ayari kaydedildi. Servisi yeniden baslatin.";
            await SafeRefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Dinleme ayarı kaydedilemedi");
        }
    }

    private void CopyHint_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(ClientHintBox.Text);
        StatusText.Text = "Kopyalandi.";
    }

    private void TempMode_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el || el.Tag is not string tag)
            return;
        // Tag "report" selects report mode, and any other tag means live mode. The refresh runs
        // without being awaited, and it catches its own exceptions into StatusText.
        _tempLiveMode = tag != "report";
        ApplyTempModeUi();
        _ = RefreshTemperaturePanelAsync();
    }

    private void TempView_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el || el.Tag is not string tag)
            return;
        // Tag "list" selects the list view, and any other tag selects the icon view.
        _tempIconView = tag != "list";
        ApplyTempViewUi();
    }

    private void TempReportDays_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el || el.Tag is not string tag || !int.TryParse(tag, out var days))
            return;
        // Non-numeric tags are ignored. Values of 1 or less become 1 and all others become 7, so
        // only one-day and seven-day reports are requested.
        _tempReportDays = days <= 1 ? 1 : 7;
        ApplyTempReportDaysUi();
        _ = RefreshTemperatureReportAsync();
    }

    private void ApplyTempModeUi()
    {
        if (TempLiveHost == null || TempReportHost == null)
            return;
        TempLiveHost.Visibility = _tempLiveMode ? Visibility.Visible : Visibility.Collapsed;
        TempReportHost.Visibility = _tempLiveMode ? Visibility.Collapsed : Visibility.Visible;
        TempTabLive.Background = (Brush)FindResource(_tempLiveMode ? "StudioAccent" : "StudioChip");
        TempTabReport.Background = (Brush)FindResource(_tempLiveMode ? "StudioChip" : "StudioAccent");
        TempTabLiveText.Foreground = (Brush)FindResource(_tempLiveMode ? "StudioButtonFg" : "StudioText");
        TempTabReportText.Foreground = (Brush)FindResource(_tempLiveMode ? "StudioText" : "StudioButtonFg");
        // Day chips are restyled too, so they match when report mode is shown again.
        ApplyTempReportDaysUi();
    }

    private void ApplyTempViewUi()
    {
        if (TempIconHost == null || TempListHost == null)
            return;
        TempIconHost.Visibility = _tempIconView ? Visibility.Visible : Visibility.Collapsed;
        TempListHost.Visibility = _tempIconView ? Visibility.Collapsed : Visibility.Visible;
        TempViewIcon.Background = (Brush)FindResource(_tempIconView ? "StudioAccent" : "StudioPanel");
        TempViewList.Background = (Brush)FindResource(_tempIconView ? "StudioPanel" : "StudioAccent");
        TempViewIconText.Foreground = (Brush)FindResource(_tempIconView ? "StudioButtonFg" : "StudioText");
        TempViewListText.Foreground = (Brush)FindResource(_tempIconView ? "StudioText" : "StudioButtonFg");
    }

    private void ApplyTempReportDaysUi()
    {
        if (TempReportDay1 == null || TempReportDay7 == null)
            return;
        // The one-day chip is highlighted whenever _tempReportDays is 1 or less, and the seven-day
        // chip otherwise.
        var day1 = _tempReportDays <= 1;
        TempReportDay1.Background = (Brush)FindResource(day1 ? "StudioAccent" : "StudioChip");
        TempReportDay7.Background = (Brush)FindResource(day1 ? "StudioChip" : "StudioAccent");
        TempReportDay1Text.Foreground = (Brush)FindResource(day1 ? "StudioButtonFg" : "StudioText");
        TempReportDay7Text.Foreground = (Brush)FindResource(day1 ? "StudioText" : "StudioButtonFg");
    }

    private void TempSearch_Changed(object sender, TextChangedEventArgs e) => RebuildTempView();

    private void TempSort_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while XAML sets the initial index, before the window is
        // loaded, so the rebuild waits for IsLoaded.
        if (IsLoaded)
            RebuildTempView();
    }

    private async void TempRefresh_Click(object sender, RoutedEventArgs e) =>
        await RefreshTemperaturePanelAsync();

    private async void TempMonitoring_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressTempMonUi || _api == null)
            return;
        try
        {
            // The full settings object is fetched and saved back with only the monitoring flag
            // changed, so the other settings keep their server values.
            var s = await _api.GetSettingsAsync();
            s.TemperatureMonitoringEnabled = TempMonitoringEnabled.IsChecked == true;
            await _api.SaveSettingsAsync(s);
            StatusText.Text = s.TemperatureMonitoringEnabled ? "Sıcaklık izleme açıldı" : "Sıcaklık izleme kapatıldı";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Sıcaklık ayarı: " + ex.Message;
        }
    }

    private async Task RefreshTemperaturePanelAsync()
    {
        // Nothing is loaded while the temperature panel is hidden.
        if (_api == null || PanelTemperature.Visibility != Visibility.Visible)
            return;
        try
        {
            var pcs = await _api.GetComputersAsync();
            SetServerStatusUi(true);
            MergeComputers(pcs);
            RebuildTempView();

            // The flag is raised while IsChecked is set from the server value; otherwise
            // TempMonitoring_Changed would save that value straight back. Failing to read settings
            // is ignored, and the finally block always lowers the flag.
            _suppressTempMonUi = true;
            try
            {
                var settings = await _api.GetSettingsAsync();
                TempMonitoringEnabled.IsChecked = settings.TemperatureMonitoringEnabled;
            }
            catch
            {
                /* ignore */
            }
            finally
            {
                _suppressTempMonUi = false;
            }

            // In report mode the summary is also reloaded after the live data.
            if (!_tempLiveMode)
                await RefreshTemperatureReportAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Sıcaklık yenileme: " + ex.Message;
        }
    }

    private async Task RefreshTemperatureReportAsync()
    {
        if (_api == null)
            return;
        try
        {
            var report = await _api.GetTemperatureSummaryAsync(_tempReportDays);
            // A missing hottest computer shows a dash and leaves the peak blank. Temperatures are
            // rounded to whole degrees, and minutes are shown with "dk".
            TempRepHottestPc.Text = string.IsNullOrWhiteSpace(report.HottestComputerName)
                ? "—"
                : report.HottestComputerName;
            TempRepHottestPeak.Text = report.HottestPeakC is { } hp ? $"{hp:0}°C" : "";
            TempRepMaxGpu.Text = report.MaxGpuC is { } mg ? $"{mg:0}°C" : "—";
            TempRepWarnMin.Text = $"{report.TotalWarnMinutes} dk";
            TempRepCritMin.Text = $"{report.TotalCritMinutes} dk";

            // The rows are replaced in place instead of assigning a new collection.
            _tempReportRows.Clear();
            foreach (var row in report.Computers)
                _tempReportRows.Add(row);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Sıcaklık raporu: " + ex.Message;
        }
    }

    private void RebuildTempView()
    {
        IEnumerable<ComputerDto> q = _computers;
        // The search matches DisplayName or Hostname as a case-insensitive substring; null names
        // never match.
        var search = (TempSearchBox?.Text ?? "").Trim();
        if (search.Length > 0)
        {
            q = q.Where(c =>
                (c.DisplayName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (c.Hostname?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // A missing sort box defaults to index 1. Indices 1, 2 and 3 sort by dominant, CPU or GPU
        // temperature, hottest first, with missing readings counted as -1 so they sort after
        // readings of zero or more, and ties sorted by name. Any other index, including -1 when
        // nothing is selected, sorts by name using Turkish culture and ignoring case.
        var mode = TempSortBox?.SelectedIndex ?? 1;
        q = mode switch
        {
            2 => q.OrderByDescending(c => c.CpuTemperature ?? -1).ThenBy(c => c.DisplayName),
            3 => q.OrderByDescending(c => c.GpuTemperature ?? -1).ThenBy(c => c.DisplayName),
            1 => q.OrderByDescending(c => c.DominantTemperature ?? -1).ThenBy(c => c.DisplayName),
            _ => q.OrderBy(c => c.DisplayName, StringComparer.Create(new CultureInfo("tr-TR"), true))
        };

        var list = q.ToList();
        // _tempView is refilled in place with the filtered, sorted list.
        _tempView.Clear();
        foreach (var c in list)
            _tempView.Add(c);

        // Counts cover only the filtered list. Level 2 counts as critical and level 1 as warning,
        // so five shown computers with three online and one at level 2 give "Online 3/5 · Kritik 1
        // · Uyarı 0".
        var online = list.Count(c => c.Online);
        var crit = list.Count(c => c.TemperatureLevel == 2);
        var warn = list.Count(c => c.TemperatureLevel == 1);
        TempSummaryLine.Text = $"Online {online}/{list.Count}  ·  Kritik {crit}  ·  Uyarı {warn}";
    }
}
