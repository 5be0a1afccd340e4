/*
 * Runs the part of the admin window that connects to a filter server and shows its state, checks
 * for and downloads application updates, lists and deletes filter computers, and assigns age
 * groups to machines listed by OyunMenu. Fields such as _api, _computers, _agePcs, _pendingUpdate
 * and _ageGroupsMode are shared across these paths; most methods return early or show a passive
 * status when _api is null. Connecting creates _api and starts a probe; the probe updates the
 * server version, then the OyunMenu link status, and that status refreshes the age-group panel
 * when it is showing. Navigation goes through ShowPanel, which hides every panel, shows one, and
 * starts that panel's own loading.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using MelroZo.WebFilter.Contracts;

namespace MelroZo.WebFilter.Admin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Deletes a computer on the server only after the user confirms; the local list changes only
    /// if the server call succeeds.
    /// </summary>
    private async Task DeleteComputerAsync(ComputerDto? c)
    {
        // Returns without any message when there is no server connection.
        if (_api == null) return;
        if (c == null)
        {
            WpfMessageBox.Show("Önce listeden bir bilgisayar seçin.", "Sil");
            return;
        }

        if (WpfMessageBox.Show(
                $"«{c.DisplayName}» listeden kaldırılsın mı?\n\n" +
                "Sadece Admin listesinden silinir. Client hâlâ kuruluysa yeniden bağlanınca tekrar görünür.\n" +
                "(Client’ı tamamen kaldırmak için masadaki Ctrl+Alt+Shift+X kullanın.)",
                "Sil",
                WpfMessageBoxButton.YesNo,
                MessageBoxImage.Warning) != WpfMessageBoxResult.Yes)
            return;

        try
        {
            await _api.DeleteComputerAsync(c.Id);
            // Removing from _computers happens after the await, so a failed delete leaves the list
            // unchanged and only shows the error.
            _computers.Remove(c);
            // Clears the selection when it pointed at the removed record, so later actions do not
            // use a stale id.
            if (_selectedComputerId == c.Id)
                _selectedComputerId = null;
            StatusText.Text = $"{c.DisplayName} listeden silindi";
            // Recounts from the updated list; for example 5 remaining records with 3 online gives
            // "5 kayıt · 3 bağlı".
            var online = _computers.Count(x => x.Online);
            ComputerCountText.Text = $"{_computers.Count} kayıt  ·  {online} bağlı";
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(ex.Message, "Silinemedi");
        }
    }

    /// <summary>
    /// Writes the installed version into the window title, the header, the server panel and the
    /// tray text; the tray is skipped when it has not been created.
    /// </summary>
    private void ApplyLocalVersionUi()
    {
        var ver = AppVersion.Current;
        Title = $"MelroZo Web Filtre — Merkez  v{ver}";
        AdminVersionText.Text = $"Admin v{ver}";
        ServerPanelAdminVer.Text = $"Admin: v{ver}";
        if (_tray != null)
            _tray.Text = $"MelroZo Web Filtre v{ver}";
    }

    /// <summary>
    /// Fetches the remote manifest and sets _pendingUpdate and the banner. With silent true, errors
    /// only go to the server panel text and the banner stays hidden after a dismissal; with silent
    /// false, the main status line is also updated and the banner is always shown.
    /// </summary>
    private async Task CheckRemoteUpdateAsync(bool silent)
    {
        var (manifest, err) = await RemoteUpdateService.TryFetchAsync();
        // A null manifest means the fetch failed; err is used as the message when present,
        // otherwise a fixed text.
        if (manifest == null)
        {
            UpdateCheckStatusText.Text = err ?? "Güncelleme sunucusuna ulaşılamadı.";
            if (!silent)
                StatusText.Text = UpdateCheckStatusText.Text;
            return;
        }

        // When the server version is not newer, any earlier pending update is cleared and the
        // banner hidden, so the Update button cannot apply an outdated manifest.
        if (!RemoteUpdateManifest.IsNewer(manifest.Version, AppVersion.Current))
        {
            ApplyLocalVersionUi();
            UpdateCheckStatusText.Text = $"Güncel (v{AppVersion.Current}) · sunucu v{manifest.Version}";
            _pendingUpdate = null;
            UpdateBanner.Visibility = Visibility.Collapsed;
            if (!silent)
                StatusText.Text = "Zaten güncel.";
            return;
        }

        _pendingUpdate = manifest;
        UpdateCheckStatusText.Text = $"Yeni sürüm: v{manifest.Version} (yüklü: v{AppVersion.Current})";

        // _updateDismissed is only set by the dismiss button and is not reset here, so after
        // dismissal silent checks never show the banner again; a manual check still does.
        if (!silent || !_updateDismissed)
            ShowUpdateBanner(manifest);
    }

    /// <summary>
    /// Shows the manifest notes when present, otherwise a fixed text with the installed version,
    /// and re-enables the Update button, which may have been disabled by an earlier download.
    /// </summary>
    private void ShowUpdateBanner(RemoteUpdateManifest m)
    {
        UpdateBannerTitle.Text = $"Güncelleme var — v{m.Version}";
        UpdateBannerDetail.Text = string.IsNullOrWhiteSpace(m.Notes)
            ? $"Şu an v{AppVersion.Current}. Setup indirilip kurulacak (sunucu + client)."
            : m.Notes;
        UpdateBanner.Visibility = Visibility.Visible;
        UpdateNowBtn.IsEnabled = true;
        UpdateNowBtn.Content = "Güncelle";
    }

    /// <summary>
    /// Manual check from the UI; non-silent, so the result always reaches the status line.
    /// </summary>
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Güncelleme kontrol ediliyor...";
        UpdateCheckStatusText.Text = "Kontrol ediliyor...";
        await CheckRemoteUpdateAsync(silent: false);
    }

    /// <summary>
    /// Hides the banner and stops later silent checks from showing it again.
    /// </summary>
    private void UpdateDismiss_Click(object sender, RoutedEventArgs e)
    {
        _updateDismissed = true;
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Downloads and launches the setup for the pending update. If no valid manifest is pending, it
    /// checks again first and stops with a message if there is still none.
    /// </summary>
    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingUpdate == null || !_pendingUpdate.IsValid)
        {
            await CheckRemoteUpdateAsync(silent: false);
            // Reads _pendingUpdate again because the check above may have replaced or cleared it.
            if (_pendingUpdate == null || !_pendingUpdate.IsValid)
            {
                WpfMessageBox.Show("Uygulanacak güncelleme bulunamadı.", "Güncelleme", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }

        // Keeps a local copy so the rest of the method uses this manifest even if another check
        // changes the field during the awaits.
        var manifest = _pendingUpdate;
        var confirm = WpfMessageBox.Show(
            $"v{manifest.Version} Setup indirilip çalıştırılacak.\n\n" +
            "Siteler, kelimeler, ayarlar ve lisans silinmez.\n" +
            "• Bu PC’de Sunucu seçin → Admin+Server güncellenir.\n" +
            "• Client PC’lerde Setup’ı Client modunda çalıştırın.\n\n" +
            "Devam?",
            "Güncelleme",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;

        // Marks the update as busy and disables both update buttons so the download cannot be
        // started twice.
        _updateBusy = true;
        UpdateNowBtn.IsEnabled = false;
        UpdateNowBtn.Content = "İndiriliyor...";
        ServerPanelUpdateBtn.IsEnabled = false;

        try
        {
            StatusText.Text = "Setup indiriliyor...";
            // Progress is created on the UI thread, so its callback runs there and can set the
            // text; p is a percentage shown with no decimals, so 42.6 appears as 43.
            var progress = new Progress<double>(p =>
            {
                StatusText.Text = $"Setup indiriliyor... %{p:0}";
                UpdateBannerDetail.Text = $"İndiriliyor... %{p:0}";
            });
            var path = await RemoteUpdateService.DownloadSetupAsync(manifest, progress);

            StatusText.Text = "Setup başlatılıyor (yönetici onayı)...";
            // The setup is started as a separate process; this window stays open.
            RemoteUpdateService.LaunchSetup(path);

            StatusText.Text = "Setup açıldı — Admin’i kapatmadan Setup’ta Server Güncelle’ye basın.";
            UpdateBannerDetail.Text = "Setup açıldı. Güncelle’ye basın (Admin otomatik kapanır).";

            WpfMessageBox.Show(
                "Setup başlatıldı.\n\n" +
                "1) Bu Admin penceresini şimdilik açık bırakabilirsiniz.\n" +
                "2) Setup’ta Server → Güncelle’ye basın.\n" +
                "   Setup, kopyalamadan önce Admin’i kendisi kapatır.\n" +
                "3) Bitince Admin yeniden açılır.\n\n" +
                "Client PC’lerde aynı Setup ile Client güncelleyin (IP sorulmaz).",
                "Güncelleme",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // On failure the Update button is re-enabled so the user can retry; after a successful
            // launch it stays disabled.
            StatusText.Text = "Güncelleme hatası: " + ex.Message;
            WpfMessageBox.Show("İndirme / kurulum başarısız:\n" + ex.Message, "Güncelleme", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdateNowBtn.IsEnabled = true;
            UpdateNowBtn.Content = "Güncelle";
        }
        finally
        {
            // Runs on success and failure, so the busy flag is always cleared and the server
            // panel's update button re-enabled.
            _updateBusy = false;
            ServerPanelUpdateBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows the server's reported version in two places; no connection and a null or blank answer
    /// both show a dash.
    /// </summary>
    private async Task RefreshServerVersionUiAsync()
    {
        if (_api == null)
        {
            ServerVersionText.Text = "Sunucu v—";
            ServerPanelServerVer.Text = "Sunucu: —";
            return;
        }

        var ver = await _api.GetServerVersionAsync();
        if (string.IsNullOrWhiteSpace(ver))
        {
            ServerVersionText.Text = "Sunucu v—";
            ServerPanelServerVer.Text = "Sunucu: —";
            return;
        }

        ServerVersionText.Text = $"Sunucu v{ver}";
        ServerPanelServerVer.Text = $"Sunucu: v{ver}";
    }

    /// <summary>
    /// Creates a client for the given URL and saves it as the connection. If construction or saving
    /// throws, _api is reset to null and all status indicators show passive.
    /// </summary>
    private void TryConnect(string url)
    {
        try
        {
            _api = new ServerApiClient(url);
            ServerApiClient.SaveConnection(url);
            StatusText.Text = "Sunucuya baglandi.";
            SetServerStatusUi(true);
            // The license, probe and version refreshes are started without awaiting, so this
            // method returns before they finish.
            RefreshLicenseAsync(silent: false);
            ProbeServerAsync();
            RefreshServerVersionUiAsync();
        }
        catch (Exception ex)
        {
            _api = null;
            SetServerStatusUi(false);
            SetLicenseStatusUi(false);
            ServerVersionText.Text = "Sunucu v—";
            ServerPanelServerVer.Text = "Sunucu: —";
            StatusText.Text = "Baglanti hatasi: " + ex.Message;
        }
    }

    /// <summary>
    /// Clicking the sidebar status area opens the license panel.
    /// </summary>
    private void SidebarStatus_Click(object sender, MouseButtonEventArgs e)
    {
        ShowPanel("license");
    }

    /// <summary>
    /// Both the dot and the label use the same colour, chosen by the flag; new brushes are created
    /// on every call.
    /// </summary>
    private void SetServerStatusUi(bool online)
    {
        var green = ColorFromHex("#3DCF8E");
        var red = ColorFromHex("#E85D5D");
        ServerStatusDot.Fill = new SolidColorBrush(online ? green : red);
        ServerStatusLabel.Text = online ? "Aktif" : "Pasif";
        ServerStatusLabel.Foreground = new SolidColorBrush(online ? green : red);
    }

    private void SetLicenseStatusUi(bool active)
    {
        var green = ColorFromHex("#3DCF8E");
        var red = ColorFromHex("#E85D5D");
        LicenseStatusDot.Fill = new SolidColorBrush(active ? green : red);
        LicenseStatusLabel.Text = active ? "Aktif" : "Pasif";
        LicenseStatusLabel.Foreground = new SolidColorBrush(active ? green : red);
    }

    /// <summary>
    /// Same layout as the server and license indicators, plus a tooltip on both elements with the
    /// detail text; a null detail removes the tooltip.
    /// </summary>
    private void SetOyunMenuStatusUi(bool connected, string? detail = null)
    {
        var green = ColorFromHex("#3DCF8E");
        var red = ColorFromHex("#E85D5D");
        OyunMenuStatusDot.Fill = new SolidColorBrush(connected ? green : red);
        OyunMenuStatusLabel.Text = connected ? "Aktif" : "Pasif";
        OyunMenuStatusLabel.Foreground = new SolidColorBrush(connected ? green : red);
        OyunMenuStatusDot.ToolTip = detail;
        OyunMenuStatusLabel.ToolTip = detail;
    }

    /// <summary>
    /// The string must be one ColorConverter can parse; the result is cast from object to Color.
    /// </summary>
    private static System.Windows.Media.Color ColorFromHex(string hex)
        => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Pings the server and updates the server indicator. Only a successful ping goes on to refresh
    /// the version and the OyunMenu link, which can also refresh the age panel; a failed ping or an
    /// exception marks OyunMenu passive with a reason.
    /// </summary>
    private async Task ProbeServerAsync()
    {
        if (_api == null)
        {
            SetServerStatusUi(false);
            SetOyunMenuStatusUi(false, "Sunucuya bağlı değil");
            return;
        }

        try
        {
            var ok = await _api.PingAsync();
            SetServerStatusUi(ok);
            if (ok)
            {
                await RefreshServerVersionUiAsync();
                await RefreshOyunMenuLinkAsync();
            }
            else
            {
                SetOyunMenuStatusUi(false, "Filtre sunucusu pasif");
            }
        }
        catch
        {
            SetServerStatusUi(false);
            SetOyunMenuStatusUi(false, "Filtre sunucusuna ulaşılamadı");
        }
    }

    /// <summary>
    /// Shows the OyunMenu link status reported by the filter server and writes its message into the
    /// hint text when that element exists and the message is not blank.
    /// </summary>
    private async Task RefreshOyunMenuLinkAsync()
    {
        if (_api == null)
        {
            SetOyunMenuStatusUi(false, "Sunucuya bağlı değil");
            return;
        }

        try
        {
            var st = await _api.GetOyunMenuLinkStatusAsync();
            SetOyunMenuStatusUi(st.Connected, st.Message);
            if (OyunMenuApiHint != null && !string.IsNullOrWhiteSpace(st.Message))
                OyunMenuApiHint.Text = st.Message;

            // Reloads the age-group panel only while that panel is the active one.
            if (_ageGroupsMode)
                await RefreshAgePanelAsync();
        }
        catch (Exception ex)
        {
            SetOyunMenuStatusUi(false, ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds the age-group list from OyunMenu's computers, matched to filter computers by name.
    /// The name is DisplayName, or Hostname when DisplayName is null, trimmed and compared without
    /// case.
    /// </summary>
    private async Task RefreshAgePanelAsync()
    {
        if (_api == null)
        {
            _agePcs.Clear();
            AgeGroupEmptyText.Visibility = Visibility.Visible;
            AgeGroupCountText.Text = "OyunMenu bağlı değil";
            SetOyunMenuStatusUi(false, "Sunucuya bağlı değil");
            return;
        }

        try
        {
            var st = await _api.GetOyunMenuLinkStatusAsync();
            SetOyunMenuStatusUi(st.Connected, st.Message);
            if (OyunMenuApiHint != null && !string.IsNullOrWhiteSpace(st.Message))
                OyunMenuApiHint.Text = st.Message;

            // Refreshes the filter computer list first so name matching uses current data; if this
            // call fails, the existing list is used.
            try
            {
                MergeComputers(await _api.GetComputersAsync());
            }
            catch
            {
            }

            var om = await _api.GetOyunMenuComputersAsync();
            // Builds a name-to-computer map from filter computers; when several share a name, the
            // first one in the list is kept.
            var filterByName = _computers
                .Where(c => !string.IsNullOrWhiteSpace(c.DisplayName) || !string.IsNullOrWhiteSpace(c.Hostname))
                .GroupBy(c => (c.DisplayName ?? c.Hostname ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            _agePcs.Clear();
            // Online machines are listed first, then by name without case.
            foreach (var row in om.Computers
                         .OrderByDescending(x => x.Online)
                         .ThenBy(x => x.DisplayName ?? x.Hostname, StringComparer.OrdinalIgnoreCase))
            {
                // Rows with no usable name are skipped, since they cannot be matched to a filter
                // computer.
                var name = (row.DisplayName ?? row.Hostname ?? "").Trim();
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                filterByName.TryGetValue(name, out var filterPc);
                // OyunMenu's own age value wins when it is positive; otherwise the matched filter
                // computer's value is used, else 0. For example row 0 and filter 12 gives 12.
                var age = row.AgeGroupBlockMin > 0 ? row.AgeGroupBlockMin : (filterPc?.AgeGroupBlockMin ?? 0);
                // Prefers the matched filter computer's id, then the id OyunMenu reports, else 0;
                // a null filterPc makes the first comparison false.
                var filterId = filterPc?.Id > 0 ? filterPc.Id : (row.ComputerId > 0 ? row.ComputerId : 0);

                _agePcs.Add(new AgePcRow
                {
                    DisplayName = name,
                    Hostname = row.Hostname ?? name,
                    Online = row.Online,
                    AgeGroupBlockMin = age > 0 ? age : 0,
                    FilterComputerId = filterId,
                    MacAddress = filterPc?.MacAddress
                });
            }

            // The count line shows the OyunMenu computer list's own connection state and message,
            // while the hint line uses the link status fetched above.
            AgeGroupEmptyText.Visibility = _agePcs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            AgeGroupCountText.Text = om.Connected
                ? $"{_agePcs.Count} masa · OyunMenu bağlı"
                : $"{_agePcs.Count} masa · {om.Message}";
            AgeGroupHintText.Text = st.Connected
                ? "Sağ tık veya butonlarla yaş seçin (+3 / +7 / +12 / +16 / +18)."
                : st.Message ?? "OyunMenu API’ye bağlanılamadı. Genel Ayarlar → OyunMenu API.";
        }
        catch (Exception ex)
        {
            _agePcs.Clear();
            AgeGroupEmptyText.Visibility = Visibility.Visible;
            AgeGroupCountText.Text = "Hata";
            AgeGroupHintText.Text = ex.Message;
            SetOyunMenuStatusUi(false, ex.Message);
        }
    }

    /// <summary>
    /// The age comes from the button's Tag as an integer; a Tag that does not parse ends the click
    /// without action.
    /// </summary>
    private async void AgePanelAgeBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || !int.TryParse(btn.Tag?.ToString(), out var age))
            return;
        var row = FindAgeRowFromElement(btn);
        if (row == null)
            return;
        await ApplyAgeFromPanelAsync(row, age);
    }

    /// <summary>
    /// For the context-menu path the row is read from the Tag of the element the menu was opened
    /// on, not from the menu item's own parents.
    /// </summary>
    private async void AgePanelMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || !int.TryParse(mi.Tag?.ToString(), out var age))
            return;

        AgePcRow? row = null;
        if (FindParentContextMenu(mi)?.PlacementTarget is FrameworkElement fe && fe.Tag is AgePcRow tagged)
            row = tagged;
        if (row == null)
            return;
        await ApplyAgeFromPanelAsync(row, age);
    }

    /// <summary>
    /// Walks up from the element until a FrameworkElement whose Tag is an AgePcRow is found. The
    /// logical parent is tried first, and the visual parent only for Visual objects, so elements
    /// inside templates are also reached.
    /// </summary>
    private static AgePcRow? FindAgeRowFromElement(DependencyObject? d)
    {
        while (d != null)
        {
            if (d is FrameworkElement fe && fe.Tag is AgePcRow row)
                return row;
            d = System.Windows.LogicalTreeHelper.GetParent(d)
                ?? (d is Visual ? System.Windows.Media.VisualTreeHelper.GetParent(d) : null);
        }

        return null;
    }

    /// <summary>
    /// Sends the age group to the server for the matching filter computer; 0 or a negative value
    /// clears it.
    /// </summary>
    private async Task ApplyAgeFromPanelAsync(AgePcRow row, int ageOrZero)
    {
        if (_api == null)
            return;

        var value = ageOrZero > 0 ? ageOrZero : 0;
        ComputerDto? filterPc = null;
        // Looks up by the stored filter id first, then falls back to matching the row's name
        // against either DisplayName or Hostname.
        if (row.FilterComputerId > 0)
            filterPc = _computers.FirstOrDefault(c => c.Id == row.FilterComputerId);
        filterPc ??= _computers.FirstOrDefault(c =>
            string.Equals(c.DisplayName, row.DisplayName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.Hostname, row.DisplayName, StringComparison.OrdinalIgnoreCase));

        try
        {
            if (filterPc != null)
            {
                var result = await _api.UpdateComputerAsync(filterPc.Id, new UpdateComputerRequest
                {
                    AgeGroupBlockMin = value
                });
                // The local model stores null for "no block", while the panel row keeps 0.
                filterPc.AgeGroupBlockMin = value > 0 ? value : null;
                row.AgeGroupBlockMin = value;
                StatusText.Text = !string.IsNullOrWhiteSpace(result.OyunMenuMessage)
                    ? $"{row.DisplayName}: {(value > 0 ? $"+{value}" : "engel yok")} · {result.OyunMenuMessage}"
                    : $"{row.DisplayName}: {(value > 0 ? $"+{value}" : "engel yok")}";
                // Pops up the OyunMenu message only when the server reports that OyunMenu was not
                // notified.
                if (!result.OyunMenuNotified && !string.IsNullOrWhiteSpace(result.OyunMenuMessage))
                    WpfMessageBox.Show(result.OyunMenuMessage, "OyunMenu");
            }
            else
            {
                StatusText.Text = $"{row.DisplayName}: Filtre kaydı yok — önce Filtre client bağlansın veya isimler eşleşsin.";
                WpfMessageBox.Show(
                    $"«{row.DisplayName}» Filtre bilgisayar listesinde yok.\n" +
                    "İsimler aynı olmalı (örn. VIP-01).",
                    "Yaş grubu");
            }

            // Refreshes the list so the changed values on the existing row objects appear.
            AgeGroupList.Items.Refresh();
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show(ex.Message, "Yaş grubu");
        }
    }

    /// <summary>
    /// Connects to the typed URL, then waits for a data refresh and a license refresh.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        TryConnect(AdminUrlBox.Text.Trim());
        await SafeRefreshAsync();
        await RefreshLicenseAsync(silent: false);
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string tag)
            ShowPanel(tag);
    }

    /// <summary>
    /// Switches the visible panel by tag; an unknown tag shows the computers panel. Every panel is
    /// hidden first so only one stays visible.
    /// </summary>
    private void ShowPanel(string tag)
    {
        // Stops the mining panel on every switch; it is started again only when its own tab is
        // chosen.
        PanelMining.Stop();
        PanelComputers.Visibility = Visibility.Collapsed;
        PanelAgeGroups.Visibility = Visibility.Collapsed;
        PanelHardware.Visibility = Visibility.Collapsed;
        PanelTemperature.Visibility = Visibility.Collapsed;
        PanelUsage.Visibility = Visibility.Collapsed;
        PanelMining.Visibility = Visibility.Collapsed;
        PanelLicense.Visibility = Visibility.Collapsed;
        PanelSites.Visibility = Visibility.Collapsed;
        PanelKeywords.Visibility = Visibility.Collapsed;
        PanelLimits.Visibility = Visibility.Collapsed;
        PanelLogs.Visibility = Visibility.Collapsed;
        PanelServer.Visibility = Visibility.Collapsed;
        // Set before the switch so that OyunMenu link refreshes started from here already see
        // whether the age panel is active.
        _ageGroupsMode = tag == "agegroups";

        PageTitle.Text = tag switch
        {
            "hardware" => "Donanım",
            "temperatures" => "Sıcaklık",
            "mining" => "Kazım",
            "usage" => "İnternet kullanımı",
            "license" => "Lisans",
            "sites" => "Siteler",
            "keywords" => "Kelimeler",
            "limits" => "Genel Ayarlar",
            "logs" => "İp Log",
            "server" => "Sunucu",
            "agegroups" => "Yaş grubu",
            _ => "Bilgisayarlar"
        };

        switch (tag)
        {
            case "hardware":
                PanelHardware.Visibility = Visibility.Visible;
                // The hardware grid is bound to the same _computers collection as the computers
                // panel.
                HardwareGrid.ItemsSource = _computers;
                HardwareCountText.Text = $"{_computers.Count} bilgisayar";
                SyncNotifListSource();
                RefreshHardwareAlerts();
                ResizeHardwareColumns();
                break;
            case "temperatures":
                PanelTemperature.Visibility = Visibility.Visible;
                ApplyTempModeUi();
                ApplyTempViewUi();
                SyncNotifListSource();
                RefreshTemperaturePanelAsync();
                break;
            case "mining":
                PanelMining.Visibility = Visibility.Visible;
                SyncNotifListSource();
                PanelMining.Start(_api);
                break;
            case "usage":
                PanelUsage.Visibility = Visibility.Visible;
                SyncNotifListSource();
                break;
            case "license":
                PanelLicense.Visibility = Visibility.Visible;
                SyncNotifListSource();
                break;
            case "sites":
                PanelSites.Visibility = Visibility.Visible;
                SyncNotifListSource();
                break;
            case "keywords":
                PanelKeywords.Visibility = Visibility.Visible;
                SyncNotifListSource();
                break;
            case "limits":
                PanelLimits.Visibility = Visibility.Visible;
                SyncNotifListSource();
                break;
            case "logs":
                PanelLogs.Visibility = Visibility.Visible;
                EnsureLogsFilterDefaults();
                SyncNotifListSource();
                break;
            case "server":
                PanelServer.Visibility = Visibility.Visible;
                UpdateCheckStatusText.Text = "Güncelleme kontrol ediliyor...";
                // Runs a silent update check without awaiting, so a dismissed banner stays hidden
                // when the panel is opened.
                _ = CheckRemoteUpdateAsync(silent: true);
                SyncNotifListSource();
                break;
            case "agegroups":
                PanelAgeGroups.Visibility = Visibility.Visible;
                SyncNotifListSource();
                _ = RefreshAgePanelAsync();
                break;
            default:
                PanelComputers.Visibility = Visibility.Visible;
                ComputersHintText.Text = "Çift tık: filtre aç/kapa. Sağ tık: Motor / Yaş grubu / Uzaktan / Sil. Client kaldırma: Ctrl+Alt+Shift+X.";
                SyncNotifListSource();
                break;
        }

        // Every switch also starts a data refresh without awaiting it.
        _ = SafeRefreshAsync();
    }

    /// <summary>
    /// Manual refresh; waits for the same refresh used on navigation and connection.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await SafeRefreshAsync();
    }
}
