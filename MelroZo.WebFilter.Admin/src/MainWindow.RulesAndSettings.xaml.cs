/*
 * Drives the admin window's usage dashboard, its computer list, the allowed/blocked site and
 * keyword lists, server uninstall and the general settings form, all through the shared `_api`
 * client. Every entry point returns early when `_api` is null. List edits go through
 * ChangeListAsync, which runs the server call, reloads the screen and turns any failure into a
 * message box titled for that action. Turning off the master filter switch (EngineEnabled) saves
 * the dependent checkboxes into `_filterUiSnapshot`, then clears and disables them; turning it
 * back on restores them. While that snapshot exists, SaveSettingsCoreAsync reads the filter flags
 * from it through ResolveFilterBool rather than from the cleared controls.
 * `_suppressMasterFilterUi` is held true while checkboxes are changed from code, and
 * EngineEnabled_Changed ignores events during that time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MelroZo.WebFilter.Contracts;
using WpfMessageBox = System.Windows.MessageBox;

namespace MelroZo.WebFilter.Admin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fetches the usage summary for the `_usageDays` period and fills the usage tiles and
    /// per-computer rows. In silent mode the status bar is left alone on both success and failure,
    /// so a background refresh neither overwrites the status nor reports errors.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshUsageAsync(bool silent)
    {
        if (_api == null) return;
        try
        {
            var summary = await _api.GetUsageAsync(_usageDays);
            UsageTotalDown.Text = summary.TotalDownloadText;
            UsageTotalUp.Text = summary.TotalUploadText;
            UsageCafeDownSpeed.Text = summary.LiveCafeDownloadText;
            UsageCafeUpSpeed.Text = summary.LiveCafeUploadText;
            // Shows online over total, for example "3 / 12".
            UsageOnlineCount.Text = $"{summary.OnlineCount} / {summary.ComputerCount}";
            // A blank top user is shown as a dash, and its total text is then left empty.
            UsageTopName.Text = string.IsNullOrWhiteSpace(summary.TopUserName) ? "—" : summary.TopUserName;
            UsageTopTotal.Text = string.IsNullOrWhiteSpace(summary.TopUserTotalText)
                ? ""
                : summary.TopUserTotalText + " toplam";
            // A period of 0 shows the server's label alone. Any other period adds a note that the
            // volume is cumulative and is not erased by a reboot.
            UsagePeriodHint.Text = _usageDays == 0
                ? summary.PeriodLabel
                : summary.PeriodLabel + "  ·  birikimli hacim (reboot silmez)";

            // The collection is cleared and refilled rather than replaced, so anything bound to
            // this same collection object still sees the new rows.
            _usageRows.Clear();
            foreach (var row in summary.Computers)
                _usageRows.Add(row);

            UpdateUsagePeriodButtons();
            if (!silent)
                StatusText.Text = "Kullanım güncellendi " + DateTime.Now.ToString("HH:mm:ss");
        }
        catch (Exception ex)
        {
            if (!silent) StatusText.Text = "Kullanım hatası: " + ex.Message;
        }
    }

    /// <summary>
    /// Reconciles `_computers` in place with the server list. It removes entries whose Id is gone,
    /// copies fresh values onto entries that remain, adds new ones, and then sorts the whole
    /// collection by display name. Existing objects are kept rather than replaced, so references
    /// held by the selection and the views stay valid.
    /// </summary>
    private void MergeComputers(List<ComputerDto> list)
    {
        // ToDictionary throws on a duplicate Id in the incoming list. In that case nothing has
        // been merged yet.
        var byId = list.ToDictionary(c => c.Id);
        // The loop walks backwards so that RemoveAt does not shift the indexes still to be
        // visited.
        for (var i = _computers.Count - 1; i >= 0; i--)
        {
            if (!byId.ContainsKey(_computers[i].Id))
                _computers.RemoveAt(i);
        }

        var nameComparer = StringComparer.Create(
            new System.Globalization.CultureInfo("tr-TR"),
            ignoreCase: true);

        // New entries are appended at the end here. Their final position is fixed by the reorder
        // pass below.
        foreach (var c in list.OrderBy(x => x.DisplayName, nameComparer))
        {
            var existing = _computers.FirstOrDefault(x => x.Id == c.Id);
            if (existing == null)
            {
                _computers.Add(c);
                continue;
            }

            // Every field is copied one by one. A property added to ComputerDto but not listed
            // here would keep its stale value on entries that already existed.
            existing.DisplayName = c.DisplayName;
            existing.Hostname = c.Hostname;
            existing.IpAddress = c.IpAddress;
            existing.MacAddress = c.MacAddress;
            existing.ExitIp = c.ExitIp;
            existing.LastSeenUtc = c.LastSeenUtc;
            existing.Online = c.Online;
            existing.FilterEnabled = c.FilterEnabled;
            existing.PacketEngineEnabled = c.PacketEngineEnabled;
            existing.FilterRunning = c.FilterRunning;
            existing.FilterHealthy = c.FilterHealthy;
            existing.ExtensionOnline = c.ExtensionOnline;
            existing.FilterStatus = c.FilterStatus;
            existing.Notes = c.Notes;
            existing.OsVersion = c.OsVersion;
            existing.AgentVersion = c.AgentVersion;
            existing.AppliedPolicyVersion = c.AppliedPolicyVersion;
            existing.PendingCommand = c.PendingCommand;
            existing.UploadBps = c.UploadBps;
            existing.DownloadBps = c.DownloadBps;
            existing.AgeGroupBlockMin = c.AgeGroupBlockMin;
            existing.CpuName = c.CpuName;
            existing.Motherboard = c.Motherboard;
            existing.OsInfo = c.OsInfo;
            existing.GpuModel = c.GpuModel;
            existing.GpuMemory = c.GpuMemory;
            existing.RamInfo = c.RamInfo;
            existing.DiskInfo = c.DiskInfo;
            existing.BootMode = c.BootMode;
            existing.SecureBoot = c.SecureBoot;
            existing.Tpm = c.Tpm;
            existing.Hvci = c.Hvci;
            existing.DmaProtection = c.DmaProtection;
            existing.Virtualization = c.Virtualization;
            existing.NetworkSpeed = c.NetworkSpeed;
            existing.NetworkSpeedMbps = c.NetworkSpeedMbps;
            existing.CpuTemperature = c.CpuTemperature;
            existing.GpuTemperature = c.GpuTemperature;
            existing.GpuMemoryTemperature = c.GpuMemoryTemperature;
            existing.MotherboardTemperature = c.MotherboardTemperature;
            existing.TemperaturesUtc = c.TemperaturesUtc;
            existing.CpuTemperatureSource = c.CpuTemperatureSource;
            existing.GpuTemperatureSource = c.GpuTemperatureSource;
        }

        // Moves each item to its sorted index in turn. For example, [C, A, B] becomes [A, C, B] at
        // index 0, then [A, B, C] at index 1, and C is already in place at index 2.
        var ordered = _computers.OrderBy(x => x.DisplayName, nameComparer).ToList();
        for (var targetIndex = 0; targetIndex < ordered.Count; targetIndex++)
        {
            var current = _computers.IndexOf(ordered[targetIndex]);
            if (current >= 0 && current != targetIndex)
                _computers.Move(current, targetIndex);
        }

        // Makes both views re-read their items, so the values copied in place above are displayed.
        ComputerIcons.Items.Refresh();
        ComputerList.Items.Refresh();

        // Calls SelectComputer again with the updated entry so the selection shows fresh data. If
        // that computer was removed, this step does nothing.
        if (_selectedComputerId is { } selectedId)
        {
            var selected = _computers.FirstOrDefault(x => x.Id == selectedId);
            if (selected != null)
                SelectComputer(selected);
        }
    }

    /// <summary>
    /// Blank input is ignored. The textbox is cleared only after the server call succeeds, because
    /// Clear runs inside the lambda after the await.
    /// </summary>
    private async void AddAllowed_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null || string.IsNullOrWhiteSpace(AllowedInput.Text)) return;
        await ChangeListAsync("Site eklenemedi", async () =>
        {
            await _api.AddSiteAsync(allowed: true, AllowedInput.Text);
            AllowedInput.Clear();
        });
    }

    /// <summary>
    /// Acts only when the selected list item is a SiteDto. The site's Id is captured before the
    /// call is made.
    /// </summary>
    private async void RemoveAllowed_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null || AllowedList.SelectedItem is not SiteDto site) return;
        await ChangeListAsync("Site silinemedi", () => _api.DeleteSiteAsync(allowed: true, site.Id));
    }

    /// <summary>
    /// Same flow as the allowed list, but it writes to the blocked list.
    /// </summary>
    private async void AddBlocked_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null || string.IsNullOrWhiteSpace(BlockedInput.Text)) return;
        await ChangeListAsync("Site eklenemedi", async () =>
        {
            await _api.AddSiteAsync(allowed: false, BlockedInput.Text);
            BlockedInput.Clear();
        });
    }

    private async void RemoveBlocked_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null || BlockedList.SelectedItem is not SiteDto site) return;
        await ChangeListAsync("Site silinemedi", () => _api.DeleteSiteAsync(allowed: false, site.Id));
    }

    /// <summary>
    /// Keyword weights are kept in the range 1–99. Text that is not a number or is below 1 becomes
    /// 1, and larger values are clamped, so "abc" becomes 1, "0" becomes 1 and "150" becomes 99.
    /// </summary>
    private async void AddKeyword_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null || string.IsNullOrWhiteSpace(KeywordInput.Text)) return;
        if (!int.TryParse(WeightInput.Text, out var w) || w < 1) w = 1;
        w = Math.Clamp(w, 1, 99);
        await ChangeListAsync("Kelime eklenemedi", async () =>
        {
            await _api.AddKeywordAsync(KeywordInput.Text, w);
            KeywordInput.Clear();
            // After a successful add, the weight box is reset to its default of 1.
            WeightInput.Text = "1";
        });
    }

    private async void RemoveKeyword_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null || KeywordList.SelectedItem is not KeywordAdminDto kw) return;
        await ChangeListAsync("Kelime silinemedi", () => _api.DeleteKeywordAsync(kw.Id));
    }

    /// <summary>
    /// Title keywords use the same 1–99 weight rule and the same reset as body keywords.
    /// </summary>
    private async void AddTitleKeyword_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null || string.IsNullOrWhiteSpace(TitleKeywordInput.Text)) return;
        if (!int.TryParse(TitleWeightInput.Text, out var tw) || tw < 1) tw = 1;
        tw = Math.Clamp(tw, 1, 99);
        await ChangeListAsync("Kelime eklenemedi", async () =>
        {
            await _api.AddTitleKeywordAsync(TitleKeywordInput.Text, tw);
            TitleKeywordInput.Clear();
            TitleWeightInput.Text = "1";
        });
    }

    private async void RemoveTitleKeyword_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null || TitleKeywordList.SelectedItem is not KeywordAdminDto kw) return;
        await ChangeListAsync("Kelime silinemedi", () => _api.DeleteTitleKeywordAsync(kw.Id));
    }

    /// <summary>Site/kelime listesi değişikliği: başarılıysa ekran yenilenir, hata başlığıyla gösterilir.</summary>
    private async Task ChangeListAsync(string failTitle, Func<Task> change)
    {
        // The refresh runs inside the same try block, so a failure while reloading is also
        // reported under failTitle.
        try
        {
            await change();
            await SafeRefreshAsync();
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(ex.Message, failTitle);
        }
    }

    /// <summary>
    /// Uninstalling needs a connection, a non-blank password and two Yes answers. Both dialogs
    /// default to No. On success the application shuts down. On failure the window stays open and
    /// the password remains in the box.
    /// </summary>
    private async void UninstallServer_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null)
        {
            WpfMessageBox.Show("Önce sunucuya bağlanın.", "Sunucu kaldır");
            return;
        }

        var pwd = ServerUninstallPasswordBox.Password;
        if (string.IsNullOrWhiteSpace(pwd))
        {
            WpfMessageBox.Show(
                "Client şifresini girin.",
                "Sunucu kaldır");
            return;
        }

        // The warning lists what gets deleted on this machine and notes that clients on other
        // computers are not removed.
        var confirm = WpfMessageBox.Show(
            "Bu işlem GERİ ALINAMAZ.\n\n"
            + "Silinecekler:\n"
            + "• Server Windows servisi\n"
            + "• Bu PC’deki Client servisi (varsa)\n"
            + "• Admin + Server + Client kurulum klasörleri\n"
            + "• ProgramData verileri (DB, log, lisans cache)\n"
            + "• Firewall kuralı ve masaüstü kısayolu\n\n"
            + "Diğer bilgisayarlardaki client’lar otomatik silinmez.\n\n"
            + "Devam edilsin mi?",
            "Sunucuyu tamamen sil",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;

        var lastConfirm = WpfMessageBox.Show(
            "Son onay: Sunucu şimdi kaldırılacak. Admin kapanacak.",
            "Son onay",
            MessageBoxButton.YesNo,
            MessageBoxImage.Stop,
            MessageBoxResult.No);
        if (lastConfirm != MessageBoxResult.Yes) return;

        try
        {
            await _api.UninstallServerAsync(pwd);
            ServerUninstallPasswordBox.Clear();
            WpfMessageBox.Show(
                "Kaldırma başlatıldı. Birkaç saniye içinde servis ve dosyalar silinecek.\nAdmin kapanıyor.",
                "Sunucu kaldır");
            // The whole admin application exits once the server has accepted the request.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(ex.Message, "Sunucu kaldırılamadı");
        }
    }

    /// <summary>
    /// The status text depends on whether either GitHub blocklist is checked, since enabling one
    /// starts a background download. The OyunMenu link and the screen are then reloaded.
    /// </summary>
    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null) return;

        try
        {
            await SaveSettingsCoreAsync();
            var listsOn = (BlocklistSocialEnabled.IsChecked ?? false) || (BlocklistGamblingEnabled.IsChecked ?? false);
            StatusText.Text = listsOn
                ? "Ayarlar kaydedildi. GitHub listesi arka planda indiriliyor (birkaç dk sürebilir)."
                : "Genel ayarlar kaydedildi. Clientlar kisa surede uygular.";
            await RefreshOyunMenuLinkAsync();
            await SafeRefreshAsync();
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(ex.Message, "Ayarlar kaydedilemedi");
        }
    }

    /// <summary>
    /// Reads the form, applies defaults and sends a single SettingsDto. Threshold falls back to 1.
    /// Retention falls back to 730 and is never below 730. The export time falls back to 22:00.
    /// Speed limits, the packet engine, QUIC blocking and HTTPS inspection are always sent as off,
    /// and IP log auto-export is always sent as on.
    /// </summary>
    private async System.Threading.Tasks.Task SaveSettingsCoreAsync()
    {
        if (_api == null) return;

        if (!int.TryParse(ThresholdBox.Text, out var threshold))
            threshold = 1;
        if (!int.TryParse(RetentionBox.Text, out var retention))
            retention = 730;
        // Retention is raised to at least 730, so an entry of 365 is saved as 730 and 1000 stays
        // 1000.
        retention = Math.Max(730, retention);
        if (!int.TryParse(ExportHourBox.Text, out var exportHour))
            exportHour = 22;
        if (!int.TryParse(ExportMinuteBox.Text, out var exportMin))
            exportMin = 0;

        // Filter flags go through ResolveFilterBool, so while the master switch is off the values
        // saved before it was turned off are sent instead of the cleared checkboxes. Temperature
        // monitoring uses != false, so an indeterminate checkbox counts as on.
        await _api.SaveSettingsAsync(new SettingsDto
        {
            KeywordThreshold = threshold,
            DownloadLimitMbps = 0,
            UploadLimitMbps = 0,
            SpeedLimitMbps = 0,
            LimitActivationSeconds = 0,
            LogRetentionDays = retention,
            EngineEnabled = EngineEnabled.IsChecked == true,
            PacketEngineEnabled = false,
            AllowPacketEngineUnderHvci = false,
            BlockQuicUdp443 = false,
            ContentFilterEnabled = ResolveFilterBool(
                s => s.ContentFilter,
                () => ContentFilterEnabled.IsChecked == true),
            HttpsContentInspectEnabled = false,
            WindowCloseEnabled = ResolveFilterBool(
                s => s.WindowClose,
                () => WindowCloseEnabled.IsChecked == true),
            KeywordBlockDefault = KeywordBlockDefault.IsChecked == true,
            ShowNotifications = ShowNotifications.IsChecked == true,
            HardwareAlertsEnabled = HardwareAlertsEnabled.IsChecked == true,
            TemperatureMonitoringEnabled = TempMonitoringEnabled.IsChecked != false,
            BlocklistSocialEnabled = BlocklistSocialEnabled.IsChecked == true,
            BlocklistGamblingEnabled = BlocklistGamblingEnabled.IsChecked == true,
            BrowserFamilyFilterEnabled = ResolveFilterBool(s => s.BrowserActive, GetBrowserProtectActive),
            BrowserExtensionEnabled = ResolveFilterBool(s => s.BrowserActive, GetBrowserProtectActive),
            BrowserForceSafeSearch = ResolveFilterBool(
                s => s.SafeSearch,
                () => BrowserForceSafeSearch.IsChecked == true),
            BrowserForceYoutubeRestrict = ResolveFilterBool(
                s => s.Youtube,
                () => BrowserForceYoutubeRestrict.IsChecked == true),
            BrowserBlockIncognito = ResolveFilterBool(s => s.BrowserActive, GetBrowserProtectActive),
            BrowserSafeBrowsing = ResolveFilterBool(
                s => s.SafeBrowsing,
                () => BrowserSafeBrowsing.IsChecked == true),
            BrowserBlockDoh = ResolveFilterBool(
                s => s.BlockDoh,
                () => BrowserBlockDoh.IsChecked == true),
            DnsLockEnabled = ResolveFilterBool(
                s => s.DnsLock,
                () => DnsLockEnabled.IsChecked == true),
            Ipv6Disabled = ResolveFilterBool(
                s => s.Ipv6,
                () => Ipv6Disabled.IsChecked == true),
            DnsPreset = GetSelectedDnsPreset(),
            DnsPrimary = DnsPrimaryBox.Text.Trim(),
            DnsSecondary = DnsSecondaryBox.Text.Trim(),
            BlockedExtensions = ParseBlockedExtensionsInput(BlockedExtensionsBox.Text),
            ClientPassword = GetClientPasswordInput(),
            IpLogAutoExport = true,
            IpLogExportHour = exportHour,
            IpLogExportMinute = exportMin,
            IpLogExportPath = ExportPathBox.Text.Trim(),
            OyunMenuApiUrl = NormalizeOyunMenuUrl(OyunMenuApiUrlBox.Text)
        });

        // After the save, the password box is cleared and the retention box shows the adjusted
        // value. The auto-export checkbox is set to match the value that was sent, the local
        // notification and hardware-alert flags are updated, and hardware alerts are redrawn only
        // when that panel is visible.
        ClearClientPasswordInput();
        RetentionBox.Text = retention.ToString();
        IpLogAutoExport.IsChecked = true;
        _adminNotifications = ShowNotifications.IsChecked == true;
        _hardwareAlertsEnabled = HardwareAlertsEnabled.IsChecked == true;
        if (PanelHardware.Visibility == Visibility.Visible)
            RefreshHardwareAlerts();
    }

    private static string NormalizeOyunMenuUrl(string raw)
    {
        var v = (raw ?? "").Trim().TrimEnd('/');
        if (v.Length == 0) return "http://127.0.0.1:8980";
        if (!v.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            v = "http://" + v;
        return v.TrimEnd('/');
    }

    /// <summary>Ana geçiş: açılınca kayıtlı filtreler geri gelir.</summary>
    private void EngineEnabled_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes made while code is rewriting the filter checkboxes.
        if (_suppressMasterFilterUi)
            return;

        ApplyMasterFilterUi(EngineEnabled.IsChecked == true);
    }

    /// <summary>
    /// While the master switch is off and a snapshot exists, the flag comes from the snapshot;
    /// otherwise it comes from the live control. For example, if content filtering was on when the
    /// master switch was turned off, the checkbox now shows false but true is still saved.
    /// </summary>
    private bool ResolveFilterBool(Func<FilterUiSnapshot, bool> fromSnap, Func<bool> fromUi)
    {
        if (EngineEnabled.IsChecked != true && _filterUiSnapshot != null)
            return fromSnap(_filterUiSnapshot);
        return fromUi();
    }

    /// <summary>
    /// The two browser-mode radio buttons are recorded as a single bool. IPv6 is captured and later
    /// restored, although turning the master switch off does not clear it.
    /// </summary>
    private FilterUiSnapshot CaptureFilterUiSnapshot() => new()
    {
        ContentFilter = ContentFilterEnabled.IsChecked == true,
        WindowClose = WindowCloseEnabled.IsChecked == true,
        BlocklistSocial = BlocklistSocialEnabled.IsChecked == true,
        BlocklistGambling = BlocklistGamblingEnabled.IsChecked == true,
        BrowserActive = GetBrowserProtectActive(),
        SafeSearch = BrowserForceSafeSearch.IsChecked == true,
        Youtube = BrowserForceYoutubeRestrict.IsChecked == true,
        SafeBrowsing = BrowserSafeBrowsing.IsChecked == true,
        BlockDoh = BrowserBlockDoh.IsChecked == true,
        DnsLock = DnsLockEnabled.IsChecked == true,
        Ipv6 = Ipv6Disabled.IsChecked == true
    };

    /// <summary>
    /// Turning the switch on restores the snapshot, discards it and enables the dependent cards.
    /// Turning it off captures the snapshot, clears the filters, selects passive browser mode and
    /// dims the cards.
    /// </summary>
    private void ApplyMasterFilterUi(bool active)
    {
        if (active)
        {
            if (_filterUiSnapshot != null)
                RestoreFilterUiSnapshot(_filterUiSnapshot);
            _filterUiSnapshot = null;
            SetFilterDependentEnabled(true);
            UpdateFamilyOptionsPanelEnabled();
            return;
        }

        // A snapshot is captured only when none exists, so repeated off events cannot replace the
        // saved values with already-cleared ones.
        if (_filterUiSnapshot == null)
            _filterUiSnapshot = CaptureFilterUiSnapshot();

        _suppressMasterFilterUi = true;
        ContentFilterEnabled.IsChecked = false;
        WindowCloseEnabled.IsChecked = false;
        BlocklistSocialEnabled.IsChecked = false;
        BlocklistGamblingEnabled.IsChecked = false;
        BrowserModePassive.IsChecked = true;
        BrowserForceSafeSearch.IsChecked = false;
        BrowserForceYoutubeRestrict.IsChecked = false;
        BrowserSafeBrowsing.IsChecked = false;
        BrowserBlockDoh.IsChecked = false;
        DnsLockEnabled.IsChecked = false;
        // Refreshes the DNS fields so they follow the cleared DnsLock checkbox.
        UpdateDnsLockFields();
        _suppressMasterFilterUi = false;

        SetFilterDependentEnabled(false);
        UpdateFamilyOptionsPanelEnabled();
    }

    /// <summary>
    /// Writes every saved flag back while the guard is set. Browser mode is restored by checking
    /// the matching radio button.
    /// </summary>
    private void RestoreFilterUiSnapshot(FilterUiSnapshot s)
    {
        _suppressMasterFilterUi = true;
        ContentFilterEnabled.IsChecked = s.ContentFilter;
        WindowCloseEnabled.IsChecked = s.WindowClose;
        BlocklistSocialEnabled.IsChecked = s.BlocklistSocial;
        BlocklistGamblingEnabled.IsChecked = s.BlocklistGambling;
        if (s.BrowserActive)
            BrowserModeActive.IsChecked = true;
        else
            BrowserModePassive.IsChecked = true;
        BrowserForceSafeSearch.IsChecked = s.SafeSearch;
        BrowserForceYoutubeRestrict.IsChecked = s.Youtube;
        BrowserSafeBrowsing.IsChecked = s.SafeBrowsing;
        BrowserBlockDoh.IsChecked = s.BlockDoh;
        DnsLockEnabled.IsChecked = s.DnsLock;
        // Refreshes the DNS fields after DnsLock is restored, for the same reason as when
        // clearing.
        UpdateDnsLockFields();
        Ipv6Disabled.IsChecked = s.Ipv6;
        _suppressMasterFilterUi = false;
    }

    /// <summary>
    /// The null checks allow this to run before the named elements exist. Disabled cards are dimmed
    /// to 0.45 opacity.
    /// </summary>
    private void SetFilterDependentEnabled(bool on)
    {
        if (FilterKeysBody != null)
        {
            FilterKeysBody.IsEnabled = on;
            FilterKeysBody.Opacity = on ? 1.0 : 0.45;
        }

        if (BrowserProtectCard != null)
        {
            BrowserProtectCard.IsEnabled = on;
            BrowserProtectCard.Opacity = on ? 1.0 : 0.45;
        }

        if (DnsLockCard != null)
        {
            DnsLockCard.IsEnabled = on;
            DnsLockCard.Opacity = on ? 1.0 : 0.45;
        }
    }

    /// <summary>
    /// Active browser mode is selected when either the family filter or the extension flag is true;
    /// otherwise passive mode is selected.
    /// </summary>
    private void ApplyBrowserProtectMode(bool family, bool extension)
    {
        if (family || extension)
            BrowserModeActive.IsChecked = true;
        else
            BrowserModePassive.IsChecked = true;

        UpdateFamilyOptionsPanelEnabled();
    }

    private void BrowserProtectMode_Changed(object sender, RoutedEventArgs e)
    {
        UpdateFamilyOptionsPanelEnabled();
    }

    /// <summary>
    /// Family options can be used only when the master switch is on and browser protection is
    /// active.
    /// </summary>
    private void UpdateFamilyOptionsPanelEnabled()
    {
        if (FamilyOptionsPanel == null) return;
        var on = EngineEnabled.IsChecked == true && GetBrowserProtectActive();
        FamilyOptionsPanel.IsEnabled = on;
        FamilyOptionsPanel.Opacity = on ? 1.0 : 0.45;
    }

    private bool GetBrowserProtectActive() =>
        BrowserModeActive.IsChecked == true;
}
