/*
 * Supplies part of the admin main window. It turns the in-memory _computers list into a plain-text
 * hardware inventory and into hardware warning notifications. It polls the server log for new
 * block events, keeps them in a capped notification list and can show a tray balloon for them. It
 * also handles clicks on computers and their context menus, the icon/list view switch and the
 * theme cards. Methods that call _api check it for null first, so they do nothing without a server
 * connection. Block and hardware notifications are kept in separate collections (_blockNotifs,
 * _hardwareNotifs), and SyncNotifListSource or ApplyNotifPanelState is called after a refresh or
 * poll to update the panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelroZo.WebFilter.Contracts;
using WinFormsToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace MelroZo.WebFilter.Admin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a header with the current date and online/offline counts, then one numbered block per
    /// computer, then a footer. Example: 5 computers with 3 online give "Toplam PC : 5 · Çevrimiçi:
    /// 3 · Çevrimdışı: 2".
    /// </summary>
    private string BuildHardwareTxtReport()
    {
        var sb = new StringBuilder();
        var now = DateTime.Now;
        var online = _computers.Count(c => c.Online);
        sb.AppendLine("════════════════════════════════════════════════════════════");
        sb.AppendLine("  MELROZO — KAFE DONANIM ENVANTERİ");
        sb.AppendLine("════════════════════════════════════════════════════════════");
        sb.AppendLine($"  Tarih      : {now:dd.MM.yyyy HH:mm}");
        sb.AppendLine($"  Toplam PC : {_computers.Count}  ·  Çevrimiçi: {online}  ·  Çevrimdışı: {_computers.Count - online}");
        sb.AppendLine("════════════════════════════════════════════════════════════");
        sb.AppendLine();

        // Numbering follows this sorted copy (TrCulture, case ignored), not the order of
        // _computers, so entry 1 is the first name alphabetically.
        var ordered = _computers.OrderBy(c => c.DisplayName, StringComparer.Create(TrCulture, ignoreCase: true)).ToList();
        var index = 0;
        foreach (var c in ordered)
        {
            index++;
            sb.AppendLine($"── {index}. {Dash(c.DisplayName)} ──────────────────────────────────────");
            sb.AppendLine($"  Durum          : {(c.Online ? "Çevrimiçi" : "Çevrimdışı")}");
            sb.AppendLine($"  IP             : {Dash(c.IpAddress)}");
            sb.AppendLine($"  MAC            : {Dash(c.MacAddress)}");
            sb.AppendLine($"  İşletim sistemi: {Dash(c.OsInfo)}");
            sb.AppendLine($"  Boot           : {Dash(c.BootMode)}");
            sb.AppendLine($"  Secure Boot    : {Dash(c.SecureBoot)}");
            sb.AppendLine($"  TPM            : {Dash(c.Tpm)}");
            sb.AppendLine($"  HVCI           : {Dash(c.Hvci)}");
            sb.AppendLine($"  DMA            : {Dash(c.DmaProtection)}");
            sb.AppendLine($"  Sanallaştırma  : {Dash(c.Virtualization)}");
            sb.AppendLine($"  CPU            : {Dash(c.CpuName)}");
            sb.AppendLine($"  Ekran kartı    : {Dash(c.GpuModel)}");
            sb.AppendLine($"  VRAM           : {Dash(c.GpuMemory)}");
            sb.AppendLine($"  RAM            : {Dash(c.RamInfo)}");
            sb.AppendLine($"  Ağ             : {Dash(c.NetworkSpeed)}");
            sb.AppendLine($"  Anakart / BIOS : {Dash(c.Motherboard)}");
            sb.AppendLine();
        }

        sb.AppendLine("════════════════════════════════════════════════════════════");
        sb.AppendLine("  MelroZo Web Filtre — donanım envanteri");
        sb.AppendLine("════════════════════════════════════════════════════════════");
        return sb.ToString();
    }

    /// <summary>
    /// Null, empty or whitespace-only values become an em dash so the field still shows in the
    /// report; other values are trimmed, so " i7 " prints as "i7".
    /// </summary>
    private static string Dash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

    /// <summary>
    /// Setting each Width to 0 and back to Auto makes the DataGrid measure the column again, so
    /// auto columns can shrink to the current content. Template columns are skipped so they keep
    /// their widths. Any exception is swallowed, leaving the grid as it was.
    /// </summary>
    private void ResizeHardwareColumns()
    {
        try
        {
            // Layout is updated first so the current rows are measured before the widths are
            // reset.
            HardwareGrid.UpdateLayout();
            foreach (var col in HardwareGrid.Columns)
            {
                if (col is DataGridTemplateColumn)
                    continue;
                col.Width = 0;
                col.Width = DataGridLength.Auto;
            }
        }
        catch
        {
            // ignore grid resize issues
        }
    }

    /// <summary>
    /// Panel state is re-applied after clearing so the panel reflects the empty list.
    /// </summary>
    private void ClearNotifications_Click(object sender, RoutedEventArgs e)
    {
        ActiveNotifList.Clear();
        ApplyNotifPanelState();
    }

    /// <summary>
    /// Rebuilds _hardwareNotifs from scratch on each call, so alerts that no longer apply disappear
    /// and none are duplicated. When alerts are disabled the list stays empty, but
    /// SyncNotifListSource still runs so the panel drops old items. All items from one refresh
    /// share the same timestamp.
    /// </summary>
    private void RefreshHardwareAlerts()
    {
        _hardwareNotifs.Clear();
        if (!_hardwareAlertsEnabled)
        {
            SyncNotifListSource();
            return;
        }

        var now = DateTime.Now;
        foreach (var c in _computers.OrderBy(c => c.DisplayName))
        {
            // A computer with no boot mode, Secure Boot or TPM value and no positive network speed
            // is skipped, so a PC whose hardware data has not arrived raises no alerts.
            if (string.IsNullOrWhiteSpace(c.BootMode) &&
                string.IsNullOrWhiteSpace(c.SecureBoot) &&
                string.IsNullOrWhiteSpace(c.Tpm) &&
                c.NetworkSpeedMbps <= 0)
                continue;

            // Any non-empty boot mode that does not contain "UEFI" in any case, e.g. "Legacy",
            // raises the boot alert.
            if (!string.IsNullOrWhiteSpace(c.BootMode) &&
                !c.BootMode.Contains("UEFI", StringComparison.OrdinalIgnoreCase))
            {
                _hardwareNotifs.Add(new BlockNotificationItem
                {
                    IsHardware = true,
                    ComputerName = c.DisplayName,
                    Target = "UEFI değil",
                    MatchType = "hardware",
                    DetailOverride = "Boot modu: " + c.BootMode,
                    TimeLocal = now
                });
            }

            // Secure Boot needs an exact off label, so values such as "Unknown" raise nothing.
            if (IsHardwareOffLabel(c.SecureBoot))
            {
                _hardwareNotifs.Add(new BlockNotificationItem
                {
                    IsHardware = true,
                    ComputerName = c.DisplayName,
                    Target = "Secure Boot kapalı",
                    MatchType = "hardware",
                    DetailOverride = "Secure Boot: Kapalı",
                    TimeLocal = now
                });
            }

            // The TPM alert uses looser matching than Secure Boot; see IsTpmProblem.
            if (IsTpmProblem(c.Tpm))
            {
                _hardwareNotifs.Add(new BlockNotificationItem
                {
                    IsHardware = true,
                    ComputerName = c.DisplayName,
                    Target = "TPM kapalı / pasif",
                    MatchType = "hardware",
                    DetailOverride = "TPM: " + c.Tpm,
                    TimeLocal = now
                });
            }

            // The speed test itself is the DTO's NetworkBelow1Gbit flag; the NetworkSpeed text is
            // only shown in the label.
            if (c.NetworkBelow1Gbit)
            {
                _hardwareNotifs.Add(new BlockNotificationItem
                {
                    IsHardware = true,
                    ComputerName = c.DisplayName,
                    Target = "Ağ yavaş (" + c.NetworkSpeed + ")",
                    MatchType = "hardware",
                    DetailOverride = "Bağlantı hızı 1 Gbit altında",
                    TimeLocal = now
                });
            }
        }

        SyncNotifListSource();
    }

    /// <summary>
    /// Compares the whole trimmed value, ignoring case, against "Kapalı", its ASCII spelling
    /// "Kapali", "Off" and "Disabled". So "Off" matches but "Off (default)" does not, and blank
    /// input is false.
    /// </summary>
    private static bool IsHardwareOffLabel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var v = value.Trim();
        return v.Equals("Kapalı", StringComparison.OrdinalIgnoreCase) ||
               v.Equals("Kapali", StringComparison.OrdinalIgnoreCase) ||
               v.Equals("Off", StringComparison.OrdinalIgnoreCase) ||
               v.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses substring tests for "Pasif" and "yok", so "TPM 2.0 (Pasif)" counts. Exact off labels
    /// are accepted as well. Null or blank input returns false.
    /// </summary>
    private static bool IsTpmProblem(string? tpm)
    {
        if (string.IsNullOrWhiteSpace(tpm))
            return false;
        var v = tpm.Trim();
        if (v.Contains("Pasif", StringComparison.OrdinalIgnoreCase))
            return true;
        if (IsHardwareOffLabel(v))
            return true;
        if (v.Contains("yok", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Each call may reload settings, refreshes hardware alerts only while the hardware panel is
    /// visible, then fetches log entries passing 250. Any exception is swallowed, so a failed poll
    /// just leaves the state for the next call.
    /// </summary>
    private async Task PollBlockNotificationsAsync()
    {
        if (_api is null)
            return;
        try
        {
            // The tick is tested before it is incremented, so calls 0, 15, 30 and so on reload
            // settings. A failed settings fetch keeps the previous flags and the log poll
            // continues.
            if (_notifSettingsTick++ % 15 == 0)
            {
                try
                {
                    var settings = await _api.GetSettingsAsync();
                    _adminNotifications = settings.ShowNotifications;
                    _hardwareAlertsEnabled = settings.HardwareAlertsEnabled;
                }
                catch
                {
                    // ignore
                }
            }

            if (PanelHardware.Visibility == Visibility.Visible)
                RefreshHardwareAlerts();

            var logs = await _api.GetLogsAsync(null, null, null, 250);
            if (logs.Count == 0)
                return;
            var maxId = logs.Max(l => l.Id);
            // On the first poll that returns logs, only the highest Id is recorded and nothing is
            // shown, so old blocks are not replayed as notifications when the window opens.
            if (!_notifSeeded)
            {
                _lastNotifLogId = maxId;
                _notifSeeded = true;
                return;
            }

            // Keeps only entries newer than the last seen Id that pass IsBlockEvent, oldest first.
            var fresh = logs
                .Where(l => l.Id > _lastNotifLogId && IsBlockEvent(l))
                .OrderBy(l => l.Id)
                .ToList();
            // The mark moves to maxId even when every new entry was filtered out, so filtered
            // entries are not examined again.
            _lastNotifLogId = Math.Max(_lastNotifLogId, maxId);
            if (fresh.Count == 0)
                return;

            // Inserting oldest first at index 0 leaves the newest at the top. The list is trimmed
            // from the end to at most 200 items.
            foreach (var log in fresh)
            {
                var item = ToNotif(log);
                _blockNotifs.Insert(0, item);
                while (_blockNotifs.Count > 200)
                    _blockNotifs.RemoveAt(_blockNotifs.Count - 1);
            }
            ApplyNotifPanelState();

            // Shown only when settings allow notifications and a tray icon exists. With several
            // new blocks the title carries the count and the text describes the newest one (the
            // last in Id order), with a 3500 ms timeout.
            if (_adminNotifications && _tray is not null)
            {
                var latest = ToNotif(fresh[^1]);
                _tray.BalloonTipTitle = fresh.Count == 1 ? "Yasakli erisim" : $"Yasakli erisim ({fresh.Count})";
                _tray.BalloonTipText = latest.DisplayText;
                _tray.BalloonTipIcon = WinFormsToolTipIcon.Warning;
                _tray.ShowBalloonTip(3500);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Accepts only entries whose Action is "block" (case ignored), then drops entries whose Domain
    /// or URL host is in the resolver host set. A block then counts if MatchType is site, pack or
    /// keyword, or if Reason starts with one of the listed prefixes or contains "keyword". Example:
    /// Reason "dns:example.com" with an empty MatchType passes.
    /// </summary>
    private static bool IsBlockEvent(IpLogViewDto l)
    {
        if (!string.Equals(l.Action, "block", StringComparison.OrdinalIgnoreCase))
            return false;
        if (IsDohNoiseHost(l.Domain) || IsDohNoiseHost(TryHostFromUrl(l.Url)))
            return false;
        var match = (l.MatchType ?? "").Trim().ToLowerInvariant();
        var reason = l.Reason ?? "";
        if (match is "site" or "pack" or "keyword")
            return true;
        if (reason.StartsWith("pack:", StringComparison.OrdinalIgnoreCase) ||
            reason.StartsWith("blocklist:", StringComparison.OrdinalIgnoreCase) ||
            reason.StartsWith("site:", StringComparison.OrdinalIgnoreCase) ||
            reason.StartsWith("dns:", StringComparison.OrdinalIgnoreCase) ||
            reason.StartsWith("sni:", StringComparison.OrdinalIgnoreCase) ||
            reason.StartsWith("http:", StringComparison.OrdinalIgnoreCase))
            return true;
        if (reason.Contains("keyword", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Returns a host only for absolute URLs, so "example.com/path" without a scheme gives null.
    /// The catch also turns any parsing exception into null.
    /// </summary>
    private static string? TryHostFromUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        try
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsDohNoiseHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;
        var h = host.Trim().ToLowerInvariant().TrimEnd('.');
        if (h.StartsWith("www.", StringComparison.Ordinal))
            h = h[4..];
        return h is "dns.google" or "doh.dns.sb" or "dns.google.com" or "dns.nextdns.io"
            or "chrome.cloudflare-dns.com" or "family.cloudflare-dns.com" or "mozilla.cloudflare-dns.com"
            or "cloudflare-dns.com" or "dns.quad9.net" or "doh.opendns.com" or "dns.adguard.com"
            or "security.cloudflare-dns.com" || h.EndsWith(".dns.google", StringComparison.Ordinal)
            || h.EndsWith(".cloudflare-dns.com", StringComparison.Ordinal);
    }

    /// <summary>
    /// Domain is the normalized Domain, falling back to the URL host, and may be null. Target shows
    /// the first non-blank of Domain, Url, Reason and RemoteIp as given. A blank computer name
    /// becomes "PC#" plus the id, e.g. "PC#7".
    /// </summary>
    private static BlockNotificationItem ToNotif(IpLogViewDto l)
    {
        var domain = NormalizeNotifDomain(l.Domain) ?? NormalizeNotifDomain(TryHostFromUrl(l.Url));
        var target = !string.IsNullOrWhiteSpace(l.Domain) ? l.Domain
            : !string.IsNullOrWhiteSpace(l.Url) ? l.Url
            : !string.IsNullOrWhiteSpace(l.Reason) ? l.Reason
            : l.RemoteIp;
        var name = string.IsNullOrWhiteSpace(l.ComputerName) ? "PC#" + l.ComputerId : l.ComputerName;
        var item = new BlockNotificationItem
        {
            LogId = l.Id,
            ComputerName = name,
            Target = target,
            Domain = domain,
        };
        item.MatchType = l.MatchType ?? "";
        item.Reason = l.Reason;
        // Only UTC timestamps are converted to local time; other kinds are used unchanged.
        item.TimeLocal = l.TimestampUtc.Kind == DateTimeKind.Utc ? l.TimestampUtc.ToLocalTime() : l.TimestampUtc;
        return item;
    }

    private static string? NormalizeNotifDomain(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var d = raw.Trim().ToLowerInvariant();
        if (d.StartsWith("http://")) d = d[7..];
        if (d.StartsWith("https://")) d = d[8..];
        var slash = d.IndexOf('/');
        if (slash >= 0) d = d[..slash];
        d = d.TrimEnd('.');
        if (d.StartsWith("www.", StringComparison.Ordinal))
            d = d[4..];
        if (d.Length < 3 || !d.Contains('.') || d is "127.0.0.1" or "localhost")
            return null;
        if (IsDohNoiseHost(d))
            return null;
        return d;
    }

    /// <summary>
    /// The clicked button's Tag carries the notification. If the item has no CanAllow or no Domain,
    /// a message is shown and the server is not called.
    /// </summary>
    private async void AllowFromNotif_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null || sender is not Button { Tag: BlockNotificationItem item })
            return;
        if (!item.CanAllow || string.IsNullOrWhiteSpace(item.Domain))
        {
            System.Windows.MessageBox.Show("Bu kayıt için domain çıkarılamadı (kelime engeli olabilir). Siteler sekmesinden manuel ekleyin.");
            return;
        }

        try
        {
            // On success the domain is added as an allowed site and the item is removed from
            // _blockNotifs. The sites list is reloaded only if that panel is visible, and errors
            // are reported by message box.
            await _api.AddSiteAsync(true, item.Domain);
            StatusText.Text = "İzin verildi: " + item.Domain;
            _blockNotifs.Remove(item);
            if (PanelSites.Visibility == Visibility.Visible)
                await SafeRefreshAsync();
            System.Windows.MessageBox.Show(
                "«" + item.Domain + "» izinli siteler listesine eklendi.\nClientlar kısa sürede uygular.",
                "İzin verildi");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Eklenemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Any file content other than "list" (case and whitespace ignored) means icon view. A missing
    /// file leaves _iconView unchanged, and a read error forces icon view.
    /// </summary>
    private void LoadViewPref()
    {
        try
        {
            if (File.Exists(ViewPrefPath))
                _iconView = !string.Equals(File.ReadAllText(ViewPrefPath).Trim(), "list", StringComparison.OrdinalIgnoreCase);
        }
        catch { _iconView = true; }
    }

    private void SaveViewPref()
    {
        try
        {
            // Creates the folder first so the first save can succeed. Write errors are ignored,
            // and in that case the choice is not kept on disk.
            Directory.CreateDirectory(Path.GetDirectoryName(ViewPrefPath)!);
            File.WriteAllText(ViewPrefPath, _iconView ? "icons" : "list");
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Shows one of the two hosts and colours the toggle buttons from the current theme: the active
    /// button gets Accent with ButtonFg text, the other gets Chip with Text. New brushes are made
    /// on each call, so calling it after a theme change picks up the new colours.
    /// </summary>
    private void ApplyComputerView()
    {
        ComputerIconsHost.Visibility = _iconView ? Visibility.Visible : Visibility.Collapsed;
        ComputerListHost.Visibility = _iconView ? Visibility.Collapsed : Visibility.Visible;
        var t = ThemeService.Current;
        BtnViewIcons.Background = new SolidColorBrush(_iconView ? t.Accent : t.Chip);
        BtnViewList.Background = new SolidColorBrush(!_iconView ? t.Accent : t.Chip);
        BtnViewIconsText.Foreground = new SolidColorBrush(_iconView ? t.ButtonFg : t.Text);
        BtnViewListText.Foreground = new SolidColorBrush(!_iconView ? t.ButtonFg : t.Text);
    }

    /// <summary>
    /// Rebuilds the theme cards from ThemeCatalog.All, marking the card whose Id equals the current
    /// theme's.
    /// </summary>
    private void RefreshThemePicker()
    {
        var current = ThemeService.Current.Id;
        ThemePicker.ItemsSource = ThemeCatalog.All
            .Select(t => ThemeCardVm.From(t, t.Id == current))
            .ToList();
    }

    /// <summary>
    /// Only elements whose Tag is a string theme id react. The status bar then shows the name of
    /// the theme now current.
    /// </summary>
    private void ThemeCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string id })
        {
            ThemeService.Apply(id, true);
            StatusText.Text = "Tema: " + ThemeService.Current.Name;
        }
    }

    /// <summary>
    /// Re-marks the theme cards, recolours the view buttons and refreshes both computer item views
    /// so they pick up the new theme.
    /// </summary>
    private void OnThemeChanged()
    {
        RefreshThemePicker();
        ApplyComputerView();
        ComputerList.Items.Refresh();
        ComputerIcons.Items.Refresh();
    }

    /// <summary>
    /// The flag is saved before it is applied; ViewList_Click follows the same order for list view.
    /// </summary>
    private void ViewIcons_Click(object sender, MouseButtonEventArgs e)
    {
        _iconView = true;
        SaveViewPref();
        ApplyComputerView();
    }

    private void ViewList_Click(object sender, MouseButtonEventArgs e)
    {
        _iconView = false;
        SaveViewPref();
        ApplyComputerView();
    }

    /// <summary>
    /// A double click (ClickCount 2 or more) toggles the filter and marks the event handled; a
    /// single click only selects. The first click of a double click arrives with ClickCount 1, so
    /// the computer is selected before its filter toggles.
    /// </summary>
    private async void ComputerTile_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ComputerDto c })
            return;
        if (e.ClickCount >= 2)
        {
            e.Handled = true;
            await ToggleFilterAsync(c);
            return;
        }
        SelectComputer(c);
    }

    /// <summary>
    /// List-view counterpart of ComputerTile_MouseDown with the same click rules.
    /// </summary>
    private async void ComputerListItem_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ComputerDto c })
            return;
        if (e.ClickCount >= 2)
        {
            e.Handled = true;
            await ToggleFilterAsync(c);
            return;
        }
        SelectComputer(c);
    }

    /// <summary>
    /// Sets IsSelected to true only for items whose Id matches and stores that id in
    /// _selectedComputerId.
    /// </summary>
    private void SelectComputer(ComputerDto c)
    {
        _selectedComputerId = c.Id;
        foreach (var item in _computers)
            item.IsSelected = item.Id == c.Id;
    }

    /// <summary>
    /// FilterEnabled changes locally only after the server call succeeds, so on failure the tile
    /// keeps its old state and the error goes to the status bar.
    /// </summary>
    private async Task ToggleFilterAsync(ComputerDto c)
    {
        if (_api is null)
            return;
        var next = !c.FilterEnabled;
        try
        {
            await _api.UpdateComputerAsync(c.Id, new UpdateComputerRequest { FilterEnabled = next });
            c.FilterEnabled = next;
            StatusText.Text = next
                ? c.DisplayName + ": filtre AKTİF"
                : c.DisplayName + ": filtre DEVRE DIŞI";
            ComputerIcons.Items.Refresh();
            ComputerList.Items.Refresh();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Filtre değiştirilemedi: " + ex.Message;
        }
    }

    /// <summary>
    /// Sets every Separator and MenuItem in the menu to Visible each time it opens; other item
    /// types are left as they are.
    /// </summary>
    private void ComputerContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
            return;
        foreach (var item in menu.Items)
        {
            if (item is Separator separator)
                separator.Visibility = Visibility.Visible;
            else if (item is MenuItem menuItem)
                menuItem.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The item's Tag must parse as an integer age group; otherwise the click is ignored. The
    /// computer is found through the menu's placement target, which also works for items nested in
    /// submenus.
    /// </summary>
    private async void AgeGroupMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi)
            return;
        if (!int.TryParse(mi.Tag?.ToString(), out var ageGroup))
            return;
        var computer = ResolveComputerFromMenu(mi);
        if (computer is null)
        {
            StatusText.Text = "Yaş engeli: PC seçilemedi — simgeye sağ tıklayıp tekrar deneyin.";
            return;
        }
        await SetAgeGroupAsync(computer, ageGroup);
    }

    /// <summary>
    /// Finds the enclosing ContextMenu and reads the ComputerDto from the Tag of the element the
    /// menu was opened on. Returns null if either is missing.
    /// </summary>
    private ComputerDto? ResolveComputerFromMenu(DependencyObject from)
    {
        if (FindParentContextMenu(from)?.PlacementTarget is FrameworkElement fe && fe.Tag is ComputerDto c)
            return c;
        return null;
    }

    /// <summary>
    /// Climbs from the element until it finds a ContextMenu, returning early when a MenuItem's
    /// Parent is one. Each step tries the element's Parent, then the ItemsControl that owns an item
    /// container, then the logical parent, and only then the visual parent, so items nested in
    /// submenus still reach the root menu. Returns null when the chain ends.
    /// </summary>
    private static ContextMenu? FindParentContextMenu(DependencyObject? d)
    {
        while (d is not null)
        {
            if (d is ContextMenu cm)
                return cm;
            if (d is MenuItem menuItem && menuItem.Parent is ContextMenu pm)
                return pm;
            DependencyObject? next = null;
            if (d is FrameworkElement fe)
                next = fe.Parent;
            next ??= ItemsControl.ItemsControlFromItemContainer(d);
            next ??= LogicalTreeHelper.GetParent(d);
            if (next is null && d is System.Windows.Media.Visual)
                next = System.Windows.Media.VisualTreeHelper.GetParent(d);
            d = next;
        }
        return null;
    }

    /// <summary>
    /// Zero or negative input is sent as 0, stored locally as null, and the status reports the
    /// block removed. Example: Tag "18" sends 18 and the status reads "yaş engeli +18".
    /// </summary>
    private async Task SetAgeGroupAsync(ComputerDto c, int ageOrZero)
    {
        if (_api is null)
        {
            System.Windows.MessageBox.Show("Sunucuya bağlı değil.", "Yaş grubu");
            return;
        }
        int? value = ageOrZero > 0 ? ageOrZero : 0;
        try
        {
            var result = await _api.UpdateComputerAsync(c.Id, new UpdateComputerRequest { AgeGroupBlockMin = value });
            c.AgeGroupBlockMin = value == 0 ? null : value;
            ComputerIcons.Items.Refresh();
            ComputerList.Items.Refresh();
            var local = value > 0 ? $"{c.DisplayName}: yaş engeli +{value}" : $"{c.DisplayName}: yaş engeli kaldırıldı";
            // The server's OyunMenuMessage is appended to the status, and is also shown in a
            // message box when OyunMenuNotified is false.
            StatusText.Text = string.IsNullOrWhiteSpace(result.OyunMenuMessage) ? local : local + " · " + result.OyunMenuMessage;
            if (!result.OyunMenuNotified && !string.IsNullOrWhiteSpace(result.OyunMenuMessage))
                System.Windows.MessageBox.Show(result.OyunMenuMessage, "OyunMenu bildirimi");
        }
        catch (Exception ex)
        {
            StatusText.Text = "Yaş grubu güncellenemedi: " + ex.Message;
            System.Windows.MessageBox.Show(ex.Message, "Yaş grubu");
        }
    }

    /// <summary>
    /// Looks only at the menu item's direct ContextMenu parent; when that lookup fails,
    /// DeleteComputerAsync is still called, with null.
    /// </summary>
    private async void DeleteComputerMenu_Click(object sender, RoutedEventArgs e)
    {
        ComputerDto? c = null;
        if (sender is MenuItem mi && mi.Parent is ContextMenu menu &&
            menu.PlacementTarget is FrameworkElement fe && fe.Tag is ComputerDto tagged)
            c = tagged;
        await DeleteComputerAsync(c);
    }

    /// <summary>
    /// Does nothing unless the item sits directly in a ContextMenu opened on a computer. The server
    /// address is passed with its trailing slashes removed.
    /// </summary>
    private void RemoteConnectMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Parent is not ContextMenu cmenu ||
            cmenu.PlacementTarget is not FrameworkElement fe || fe.Tag is not ComputerDto c)
            return;
        if (_api is null)
        {
            System.Windows.MessageBox.Show("Sunucu bağlantısı yok.", "Uzaktan");
            return;
        }
        RemoteWindow.ShowOrFocus(this, c.Id, c.DisplayName, _api.BaseAddress.TrimEnd('/'));
    }
}
