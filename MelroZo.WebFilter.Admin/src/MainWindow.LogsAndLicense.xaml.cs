/*
 * Refreshes the admin window's panels from the server API and drives the IP log and license
 * panels. SafeRefreshAsync is the central pass: it checks which panels are visible and fetches
 * data only for those, so hidden panels cost no requests. The logs, usage and license panels are
 * handed to their own refresh methods in silent mode, which leaves error reporting to each panel's
 * manual actions. On-screen log listing and file export share the same computer filter, date
 * filter and reversed-range swap, but ask for different row caps. License status goes through
 * ApplyLicenseUi, which caches it in _lastLicense; the PDF button depends on that cache.
 */
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MelroZo.WebFilter.Contracts;

namespace MelroZo.WebFilter.Admin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs one refresh pass; several panels can be visible at once, and each block runs in the
    /// order written. An exception from any awaited call skips the remaining blocks, marks the
    /// server disconnected and puts the message in the status bar.
    /// </summary>
    private async Task SafeRefreshAsync()
    {
        // Without a client there is nothing to query, so both status indicators are set to
        // disconnected and the pass ends.
        if (_api == null)
        {
            SetServerStatusUi(false);
            SetOyunMenuStatusUi(false, "Sunucuya bağlı değil");
            return;
        }

        try
        {
            // Started without awaiting, so the link check runs alongside the panel loads, and its
            // exceptions are not caught by this try block.
            _ = RefreshOyunMenuLinkAsync();

            if (PanelAgeGroups.Visibility == Visibility.Visible)
            {
                // Connected status is set before the age panel load; if that load throws, the
                // catch below sets it back to disconnected.
                SetServerStatusUi(true);
                await RefreshAgePanelAsync();
            }

            if (PanelComputers.Visibility == Visibility.Visible
                || PanelHardware.Visibility == Visibility.Visible)
            {
                // Status is set to connected only after the computer list arrives, so a failed
                // fetch goes straight to the catch.
                var computers = await _api.GetComputersAsync();
                SetServerStatusUi(true);
                MergeComputers(computers);

                // Totals count only online machines, so speeds held by offline records are left
                // out. For example, two online PCs at 3,000,000 and 2,000,000 bps download give
                // kafeDown = 5,000,000 before FormatMbps.
                int online = _computers.Count(c => c.Online);
                long kafeDown = 0, kafeUp = 0;
                foreach (var pc in _computers.Where(x => x.Online))
                {
                    kafeDown += pc.DownloadBps;
                    kafeUp += pc.UploadBps;
                }
                ComputerCountText.Text =
                    $"{_computers.Count} kayıt  ·  {online} bağlı  ·  " +
                    $"Kafe ↓ {FormatMbps(kafeDown)} / ↑ {FormatMbps(kafeUp)} Mbps";

                if (PanelHardware.Visibility == Visibility.Visible)
                {
                    HardwareGrid.ItemsSource = _computers;
                    // A record counts as having hardware info when either the boot mode or the CPU
                    // name is non-blank. For example, 10 records of which 4 have a CPU name
                    // produce "10 bilgisayar · 4 donanım bilgisi var".
                    int hw = _computers.Count(c =>
                        !string.IsNullOrWhiteSpace(c.BootMode) ||
                        !string.IsNullOrWhiteSpace(c.CpuName));
                    HardwareCountText.Text = $"{_computers.Count} bilgisayar  ·  {hw} donanım bilgisi var";
                    RefreshHardwareAlerts();
                    ResizeHardwareColumns();
                }
            }

            if (PanelSites.Visibility == Visibility.Visible)
            {
                // Each collection is cleared before it is refilled, so a pass replaces the entries
                // instead of appending to them. The true call fills _allowed and the false call
                // fills _blocked.
                _allowed.Clear();
                foreach (var s in await _api.GetSitesAsync(true)) _allowed.Add(s);
                _blocked.Clear();
                foreach (var s in await _api.GetSitesAsync(false)) _blocked.Add(s);
            }

            if (PanelKeywords.Visibility == Visibility.Visible)
            {
                _keywords.Clear();
                foreach (var k in await _api.GetKeywordsAsync())
                    _keywords.Add(k);
                _titleKeywords.Clear();
                foreach (var k in await _api.GetTitleKeywordsAsync())
                    _titleKeywords.Add(k);
            }

            if (PanelLimits.Visibility == Visibility.Visible)
            {
                var settings = await _api.GetSettingsAsync();
                // This flag stays raised across every checkbox assignment, the snapshot and
                // ApplyMasterFilterUi, and is lowered only after those steps finish.
                _suppressMasterFilterUi = true;
                EngineEnabled.IsChecked = settings.EngineEnabled;
                ContentFilterEnabled.IsChecked = settings.ContentFilterEnabled;
                WindowCloseEnabled.IsChecked = settings.WindowCloseEnabled;
                KeywordBlockDefault.IsChecked = settings.KeywordBlockDefault;
                ShowNotifications.IsChecked = settings.ShowNotifications;
                HardwareAlertsEnabled.IsChecked = settings.HardwareAlertsEnabled;
                // A separate flag is raised around just the temperature checkbox assignment and is
                // lowered right after it.
                _suppressTempMonUi = true;
                TempMonitoringEnabled.IsChecked = settings.TemperatureMonitoringEnabled;
                _suppressTempMonUi = false;
                BlocklistSocialEnabled.IsChecked = settings.BlocklistSocialEnabled;
                BlocklistGamblingEnabled.IsChecked = settings.BlocklistGamblingEnabled;
                BlocklistSocialHint.Text = FormatBlocklistHint(settings);
                ApplyBrowserProtectMode(settings.BrowserFamilyFilterEnabled, settings.BrowserExtensionEnabled);
                BrowserForceSafeSearch.IsChecked = settings.BrowserForceSafeSearch;
                BrowserForceYoutubeRestrict.IsChecked = settings.BrowserForceYoutubeRestrict;
                BrowserSafeBrowsing.IsChecked = settings.BrowserSafeBrowsing;
                BrowserBlockDoh.IsChecked = settings.BrowserBlockDoh;
                UpdateFamilyOptionsPanelEnabled();
                BlockedExtensionsBox.Text = settings.BlockedExtensions is { Count: > 0 }
                    ? string.Join(", ", settings.BlockedExtensions) : "";
                // DNS kilidi + IPv6
                DnsLockEnabled.IsChecked = settings.DnsLockEnabled;
                // Runs after DnsLockEnabled has taken the loaded value, so the DNS fields are
                // updated against the server setting.
                UpdateDnsLockFields();
                Ipv6Disabled.IsChecked = settings.Ipv6Disabled;

                // The snapshot is taken after every filter checkbox holds the server value and
                // before ApplyMasterFilterUi runs, so it records the loaded state rather than what
                // the master switch then applies.
                _filterUiSnapshot = CaptureFilterUiSnapshot();
                ApplyMasterFilterUi(settings.EngineEnabled);
                _suppressMasterFilterUi = false;
                SelectDnsPreset(settings.DnsPreset);
                // A blank server value falls back to a fixed default address for the primary box
                // and again for the secondary box.
                DnsPrimaryBox.Text = string.IsNullOrWhiteSpace(settings.DnsPrimary)
                    ? "1.1.1.3" : settings.DnsPrimary;
                DnsSecondaryBox.Text = string.IsNullOrWhiteSpace(settings.DnsSecondary)
                    ? "1.0.0.3" : settings.DnsSecondary;
                UpdateDnsFilterHint();
                ThresholdBox.Text = settings.KeywordThreshold.ToString();
                RetentionBox.Text = settings.LogRetentionDays.ToString();
                IpLogAutoExport.IsChecked = settings.IpLogAutoExport;
                ExportHourBox.Text = settings.IpLogExportHour.ToString();
                ExportMinuteBox.Text = settings.IpLogExportMinute.ToString();
                ExportPathBox.Text = string.IsNullOrWhiteSpace(settings.IpLogExportPath)
                    ? "" : settings.IpLogExportPath;
                // The password inputs are always emptied and masked again. The hint only reports
                // whether a password is set and never shows the stored one.
                ClientPasswordBox.Password = "";
                ClientPasswordTextBox.Text = "";
                ShowClientPassword.IsChecked = false;
                ClientPasswordBox.Visibility = Visibility.Visible;
                ClientPasswordTextBox.Visibility = Visibility.Collapsed;
                ClientPasswordHint.Text = settings.ClientPasswordSet
                    ? "Kayitli. Degistirmek icin yeni sifreyi yazip Kaydet'e basin (ne yazarsaniz o olur)."
                    : "Henuz sifre yok. Asagiya yazip Kaydet = sifre olur.";
                OyunMenuApiUrlBox.Text = string.IsNullOrWhiteSpace(settings.OyunMenuApiUrl)
                    ? "http://127.0.0.1:8980"
                    : settings.OyunMenuApiUrl.Trim();
                // The inner try means a failed port lookup only blanks the port box; the rest of
                // the settings load is not aborted.
                try
                {
                    var srv = await _api.GetServerConfigAsync();
                    SettingsPortBox.Text = srv.ListenPort.ToString();
                }
                catch { SettingsPortBox.Text = ""; }

                // A second unawaited link check runs here, after the settings values have been
                // loaded into the boxes above.
                _ = RefreshOyunMenuLinkAsync();
            }

            if (PanelLogs.Visibility == Visibility.Visible)
                await RefreshLogsAsync(silent: true);

            if (PanelUsage.Visibility == Visibility.Visible)
                await RefreshUsageAsync(silent: true);

            if (PanelLicense.Visibility == Visibility.Visible)
                await RefreshLicenseAsync(silent: true);

            if (PanelServer.Visibility == Visibility.Visible)
            {
                var cfg = await _api.GetServerConfigAsync();
                ListenIpBox.Text = cfg.ListenIp;
                ListenPortBox.Text = cfg.ListenPort.ToString();
                // When TryGetLanIp returns null, the hint shows the placeholder SUNUCU_IP instead
                // of an address.
                var lan = ServerApiClient.TryGetLanIp();
                ClientHintBox.Text =
                    $"Client Setup:\n" +
                    $"IP: {lan ?? "SUNUCU_IP"}\nPort: {cfg.ListenPort}\n\n" +
                    $"Client kaldirma: Ctrl+Alt+Shift+X + Genel Ayarlar client sifresi.\n" +
                    $"Filtre ac/kapa: Bilgisayarlar simgesine cift tik.";
                await RefreshServerVersionUiAsync();
                // The remote update check runs unawaited, so this pass does not wait for it.
                _ = CheckRemoteUpdateAsync(silent: true);
            }

            // Reached only when every block for the visible panels has completed without throwing.
            StatusText.Text = "Guncellendi " + DateTime.Now.ToLongTimeString();
        }
        catch (Exception ex)
        {
            SetServerStatusUi(false);
            StatusText.Text = "Hata: " + ex.Message;
        }
    }

    /// <summary>
    /// Fills each empty date picker with today so that both query bounds are set. A date the user
    /// has already chosen is kept.
    /// </summary>
    private void EnsureLogsFilterDefaults()
    {
        if (LogsFromDate.SelectedDate == null)
            LogsFromDate.SelectedDate = DateTime.Today;
        if (LogsToDate.SelectedDate == null)
            LogsToDate.SelectedDate = DateTime.Today;
    }

    /// <summary>
    /// Rebuilds the computer filter list with a leading "all" option whose Id is null. It uses the
    /// cached _computers when there are any and fetches from the server otherwise. If that fetch
    /// fails, the method returns and leaves the current list and selection untouched.
    /// </summary>
    private async Task FillLogsComputerComboAsync()
    {
        if (_api == null) return;
        // prevId is null both when "all" is selected and when nothing is selected, and both cases
        // later match option 0.
        long? prevId = (LogsComputerBox.SelectedItem as LogComputerOption)?.Id;
        var opts = new List<LogComputerOption> { new(null, "Tüm bilgisayarlar") };
        try
        {
            List<ComputerDto> comps;
            if (_computers.Count > 0)
                comps = _computers.ToList();
            else
                comps = await _api.GetComputersAsync();
            // Names are sorted with a case-insensitive comparer for the tr-TR culture, so Turkish
            // letters sort by that culture's rules.
            foreach (var pc in comps.OrderBy(x => x.DisplayName, StringComparer.Create(new CultureInfo("tr-TR"), true)))
                opts.Add(new LogComputerOption(pc.Id, pc.DisplayName));
        }
        catch { return; }

        LogsComputerBox.ItemsSource = opts;
        LogsComputerBox.DisplayMemberPath = "Name";
        // Reselects the computer with the same Id if it is still present. For example, if PC 5 was
        // selected and comes back in the list, it stays selected; if it is gone, the selection
        // falls back to "Tüm bilgisayarlar".
        LogsComputerBox.SelectedItem = opts.FirstOrDefault(o =>
            o.Id == prevId) ?? opts[0];
    }

    /// <summary>
    /// Loads at most 1000 log rows for the chosen computer and date range into _logs and writes a
    /// summary hint. In silent mode, errors and success leave the status bar untouched.
    /// </summary>
    private async Task RefreshLogsAsync(bool silent)
    {
        if (_api == null) return;
        try
        {
            EnsureLogsFilterDefaults();
            await FillLogsComputerComboAsync();

            var selected = LogsComputerBox.SelectedItem as LogComputerOption;
            long? cid = selected?.Id;

            var from = LogsFromDate.SelectedDate;
            var to = LogsToDate.SelectedDate;
            // If From is later than To, the two are swapped, so the query and the hint cover the
            // same span in forward order.
            if (from != null && to != null && to < from)
                (from, to) = (to, from);

            var list = await _api.GetLogsAsync(cid, from, to, limit: 1000);
            _logs.Clear();
            foreach (var l in list)
                _logs.Add(l);

            // The hint names the selected computer, uses "?" if the selection could not be read,
            // and uses "Tümü" when no computer filter is applied.
            var who = cid != null ? selected?.Name ?? "?" : "Tümü";
            var range = $"{from:dd.MM.yyyy} – {to:dd.MM.yyyy}";
            LogsFilterHint.Text = $"{list.Count} kayıt  ·  {who}  ·  {range}";
            if (!silent)
                StatusText.Text = "İp log güncellendi " + DateTime.Now.ToString("HH:mm:ss");
        }
        catch (Exception ex)
        {
            if (!silent)
                StatusText.Text = "İp log hatası: " + ex.Message;
        }
    }

    private async void LogsRefresh_Click(object sender, RoutedEventArgs e) =>
        await RefreshLogsAsync(silent: false);

    /// <summary>
    /// Deletes server log records only after the user answers Yes. It then reloads the list
    /// silently so the grid shows the emptied state.
    /// </summary>
    private async void LogsClear_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null) return;
        if (MessageBox.Show("İp log kayıtları silinsin mi? Arşiv dosyaları durur.",
                "Temizle", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            await _api.ClearLogsAsync();
            await RefreshLogsAsync(silent: true);
            StatusText.Text = "İp log temizlendi " + DateTime.Now.ToString("HH:mm:ss");
        }
        catch (Exception ex)
        {
            StatusText.Text = "İp log temizlenemedi: " + ex.Message;
        }
    }

    private async void ExportLogsCsv_Click(object sender, RoutedEventArgs e) =>
        await ExportFilteredLogsAsync(asCsv: true);

    private async void ExportLogsTxt_Click(object sender, RoutedEventArgs e) =>
        await ExportFilteredLogsAsync(asCsv: false);

    /// <summary>
    /// Export uses the same filter and swap rule as the on-screen list. It queries the server again
    /// with a limit of 5000 instead of reusing the 1000-row _logs, and it does not rebuild the
    /// computer list.
    /// </summary>
    private async Task ExportFilteredLogsAsync(bool asCsv)
    {
        if (_api == null)
        {
            MessageBox.Show("Önce sunucuya bağlanın.", "Dışarı aktar");
            return;
        }

        try
        {
            EnsureLogsFilterDefaults();
            var selected = LogsComputerBox.SelectedItem as LogComputerOption;
            long? cid = selected?.Id;
            var from = LogsFromDate.SelectedDate;
            var to = LogsToDate.SelectedDate;
            if (from != null && to != null && to < from)
                (from, to) = (to, from);

            StatusText.Text = "İp log dışa aktarılıyor...";
            var list = await _api.GetLogsAsync(cid, from, to, limit: 5000);
            // An empty result is reported before any save dialog opens, so no empty file is
            // created.
            if (list.Count == 0)
            {
                MessageBox.Show("Seçilen aralıkta kayıt yok.", "Dışarı aktar");
                StatusText.Text = "İp log: dışa aktarılacak kayıt yok";
                return;
            }

            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmm");
            var dlg = new SaveFileDialog
            {
                Title = asCsv ? "IP log CSV kaydet" : "IP log TXT kaydet",
                Filter = asCsv
                    ? "CSV (*.csv)|*.csv|Tüm dosyalar (*.*)|*.*"
                    : "Metin (*.txt)|*.txt|Tüm dosyalar (*.*)|*.*",
                FileName = "IpLog_" + stamp + (asCsv ? ".csv" : ".txt"),
                AddExtension = true,
                DefaultExt = asCsv ? ".csv" : ".txt"
            };
            // Cancelling the save dialog ends the export without writing a file.
            if (dlg.ShowDialog() != true) return;

            WriteIpLogExportFile(dlg.FileName, list, asCsv);
            StatusText.Text = $"İp log aktarıldı ({list.Count}): {dlg.FileName}";
            MessageBox.Show($"{list.Count} kayıt kaydedildi.\n\n{dlg.FileName}",
                "Dışarı aktar");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Dışarı aktarma hatası");
            StatusText.Text = "İp log aktarma hatası";
        }
    }

    /// <summary>
    /// Writes one header row and one line per record, using commas for CSV and tabs for TXT.
    /// </summary>
    private static void WriteIpLogExportFile(string path, IReadOnlyList<IpLogViewDto> list, bool asCsv)
    {
        string[] cols = ["PC", "MAC", "LAN IP", "Çıkış IPv4", "Çıkış IPv6", "Zaman", "Adres satırı", "Port", "Uzak IP", "Yasak?", "Tip", "Domain", "Protokol"];

        // UTF8Encoding(true) writes a byte-order mark, and append set to false overwrites an
        // existing file at the path.
        using var sw = new StreamWriter(path, false, new System.Text.UTF8Encoding(true));
        // CSV header names go through CsvQuote; the TXT header is joined with tabs unchanged.
        if (asCsv)
            sw.WriteLine(string.Join(",", cols.Select(CsvQuote)));
        else
            sw.WriteLine(string.Join('\t', cols));

        foreach (var l in list)
        {
            // The 13 values follow the order of cols. The address column uses Url, then Domain,
            // then an empty string.
            var row = new[]
            {
                l.ComputerName ?? "",
                l.MacAddress ?? "",
                l.LocalIp ?? "",
                l.ExitIp ?? "",
                l.ExitIpV6 ?? "",
                l.TimeLocal,
                l.Url ?? l.Domain ?? "",
                l.RemotePort.ToString(),
                l.RemoteIp ?? "",
                l.ActionTr,
                l.MatchTypeTr,
                l.Domain ?? "",
                l.Protocol ?? ""
            };
            // CSV cells pass through CsvQuote and TXT cells through FlattenCell before they are
            // joined.
            if (asCsv)
                sw.WriteLine(string.Join(",", row.Select(CsvQuote)));
            else
                sw.WriteLine(string.Join('\t', row.Select(FlattenCell)));
        }
    }

    private void LogsFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
    }

    private void LogsToday_Click(object sender, RoutedEventArgs e)
    {
        LogsFromDate.SelectedDate = DateTime.Today;
        LogsToDate.SelectedDate = DateTime.Today;
        // Started without awaiting; RefreshLogsAsync catches its own exceptions and reports them
        // because silent is false.
        _ = RefreshLogsAsync(silent: false);
    }

    private void LogsLast7_Click(object sender, RoutedEventArgs e)
    {
        // Today counts as one day, so AddDays(-6) covers seven calendar days, and the -29 below
        // covers thirty.
        LogsFromDate.SelectedDate = DateTime.Today.AddDays(-6);
        LogsToDate.SelectedDate = DateTime.Today;
        _ = RefreshLogsAsync(silent: false);
    }

    private void LogsLast30_Click(object sender, RoutedEventArgs e)
    {
        LogsFromDate.SelectedDate = DateTime.Today.AddDays(-29);
        LogsToDate.SelectedDate = DateTime.Today;
        _ = RefreshLogsAsync(silent: false);
    }

    /// <summary>
    /// The clicked element's Tag gives the period in days. A Tag that is not a string, or not an
    /// integer, is ignored.
    /// </summary>
    private void UsagePeriod_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string tag }) return;
        if (!int.TryParse(tag, out int days)) return;
        _usageDays = days;
        UpdateUsagePeriodButtons();
        _ = RefreshUsageAsync(silent: false);
    }

    /// <summary>
    /// Highlights the chip that matches _usageDays. Only 0, 1, 7 and 30 have chips, so any other
    /// value leaves all four unhighlighted.
    /// </summary>
    private void UpdateUsagePeriodButtons()
    {
        SetChipState(UsageDay0, UsageDay0Text, _usageDays == 0);
        SetChipState(UsageDay1, UsageDay1Text, _usageDays == 1);
        SetChipState(UsageDay7, UsageDay7Text, _usageDays == 7);
        SetChipState(UsageDay30, UsageDay30Text, _usageDays == 30);
    }

    /// <summary>
    /// Fetches the license status and applies it to the panel. In silent mode, errors are swallowed
    /// without changing the status bar.
    /// </summary>
    private async Task RefreshLicenseAsync(bool silent)
    {
        if (_api == null) return;
        try
        {
            var status = await _api.GetLicenseAsync();
            ApplyLicenseUi(status);
            if (!silent)
                StatusText.Text = "Lisans güncellendi " + DateTime.Now.ToString("HH:mm:ss");
        }
        catch (Exception ex)
        {
            if (!silent)
                StatusText.Text = "Lisans hatası: " + ex.Message;
        }
    }

    /// <summary>
    /// Caches the status for the PDF button and fills the license card and certificate fields.
    /// </summary>
    private void ApplyLicenseUi(LicenseStatusDto s)
    {
        _lastLicense = s;
        SetLicenseStatusUi(s.Active);
        LicenseSourceText.Text = "Oyun arşivi";
        // An empty URL from the server falls back to the fixed local address, and the reachability
        // flag is appended to it.
        string oyunUrl = !string.IsNullOrWhiteSpace(s.OyunMenuApiUrl)
            ? s.OyunMenuApiUrl
            : "http://127.0.0.1:8980";
        LicenseOyunMenuUrlText.Text = oyunUrl + (s.OyunMenuReachable ? "  ·  bağlı" : "  ·  ulaşılamadı");
        LicenseActiveText.Text = s.Active ? "Aktif" : "Pasif";
        // Active shows only the remaining days. An inactive license that is configured shows the
        // days plus StatusText, and one that is not configured shows StatusText alone.
        LicenseDaysText.Text = s.Active
            ? $"{s.RemainingDays} gün kaldı"
            : s.Configured
                ? $"Kalan: {s.RemainingDays} gün · {s.StatusText}"
                : s.StatusText;
        // Blank parts are dropped before joining. For example, a plan name and a cafe name with no
        // offline grace and no last check give "plan  ·  cafe".
        LicensePlanText.Text = string.Join("  ·  ",
            new[]
            {
                s.SubscriptionName,
                s.CafeName,
                s.UsingOfflineGrace ? "çevrimdışı tolerans" : null,
                s.LastCheckUtc is { } lu ? "Son kontrol: " + lu.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : null
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
        LicenseErrorText.Text = s.Active == true ? "" : (s.LastError ?? "");
        // FindResource throws when a key is missing; the empty catch then keeps the card's current
        // background.
        try
        {
            LicenseStatusCard.Background = s.Active == true
                ? (Brush)FindResource("StudioAccent")
                : (Brush)FindResource("StudioDanger");
        }
        catch { }

        CertNoText.Text = TextOrDash(s.CertificateNo);
        // The issue date falls back to the start date when it is absent.
        CertIssueText.Text = DateOrDash(s.IssueDate ?? s.StartDate);
        CertCafeText.Text = TextOrDash(s.CafeName);
        CertOwnerText.Text = TextOrDash(s.CafeOwner);
        CertAddressText.Text = TextOrDash(s.CafeAddress);
        CertMailText.Text = TextOrDash(s.Email);
        CertPhoneText.Text = TextOrDash(s.Phone);
        CertStartText.Text = DateOrDash(s.StartDate);
        CertEndText.Text = DateOrDash(s.EndDate);
        // A blank usage text is shown as "Limitsiz".
        CertUsageText.Text = string.IsNullOrWhiteSpace(s.UsageText) ? "Limitsiz" : s.UsageText;
    }

    /// <summary>
    /// Returns true only after the PDF is written; a cancelled dialog returns false. quiet
    /// suppresses only the success status text, and errors still appear in a message box.
    /// </summary>
    private bool TrySaveLicensePdf(LicenseStatusDto s, bool quiet)
    {
        try
        {
            // Spaces in the certificate number become underscores in the file name, and a missing
            // number is replaced by "sertifika".
            var sfd = new SaveFileDialog
            {
                Title = "Lisans sertifikası PDF",
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = "MelroZo-Lisans-" + (s.CertificateNo ?? "sertifika").Replace(' ', '_') + ".pdf",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (sfd.ShowDialog() != true) return false;
            LicenseCertificatePdf.Save(s, sfd.FileName);
            if (!quiet)
                StatusText.Text = "Sertifika PDF kaydedildi: " + sfd.FileName;
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "PDF kaydı");
            return false;
        }
    }

    /// <summary>
    /// Unlike RefreshLicenseAsync, this calls CheckLicenseAsync. When the computers panel is
    /// visible, it then runs a full refresh pass.
    /// </summary>
    private async void LicenseCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null) return;
        try
        {
            var status = await _api.CheckLicenseAsync();
            ApplyLicenseUi(status);
            StatusText.Text = status.Active ? "Lisans aktif (oyun arşivi)" : "Lisans pasif";
            if (PanelComputers.Visibility == Visibility.Visible)
                await SafeRefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Lisans kontrol");
        }
    }

    /// <summary>
    /// Works from the cached status, so at least one license load must have succeeded before a PDF
    /// can be saved.
    /// </summary>
    private void LicensePdf_Click(object sender, RoutedEventArgs e)
    {
        if (_lastLicense == null)
        {
            MessageBox.Show("Önce lisans bilgilerini yükleyin / kaydedin.", "PDF");
            return;
        }

        TrySaveLicensePdf(_lastLicense, quiet: false);
    }
}
