using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using MelroZo.WebFilter.Contracts;
using Forms = System.Windows.Forms;

namespace MelroZo.WebFilter.Admin;

public partial class MainWindow : Window
{
    private static readonly string ViewPrefPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "MelroZoWebFiltre", "admin-view.txt");

    private static readonly int[] AgeChoices = { 0, 3, 7, 12, 16, 18 };

    private ServerApiClient? _api;
    private readonly ObservableCollection<ComputerDto> _computers = new(), _tempView = new();
    private readonly ObservableCollection<AgePcRow> _agePcs = new();
    private readonly ObservableCollection<BlockNotificationItem> _blockNotifs = new(), _hardwareNotifs = new();
    private readonly ObservableCollection<UsageComputerDto> _usageRows = new();
    private readonly ObservableCollection<KeywordAdminDto> _keywords = new(), _titleKeywords = new();
    private readonly ObservableCollection<SiteDto> _allowed = new(), _blocked = new();
    private readonly ObservableCollection<IpLogViewDto> _logs = new();
    private readonly ObservableCollection<TemperatureComputerSummaryDto> _tempReportRows = new();
    private Forms.NotifyIcon? _tray;
    private RemoteUpdateManifest? _pendingUpdate;
    private LicenseStatusDto? _lastLicense;
    private FilterUiSnapshot? _filterUiSnapshot;
    private bool _iconView = true, _tempLiveMode = true, _tempIconView = true, _suppressMasterFilterUi, _suppressTempMonUi;
    private bool _updateDismissed, _updateBusy, _hardwareAlertsEnabled, _adminNotifications, _notifSeeded, _ageGroupsMode;
    private int _usageDays = 1, _tempReportDays = 1, _notifSettingsTick;
    private long? _selectedComputerId;
    private long _lastNotifLogId;
    private DateTime _lastUpdateCheckUtc;

    private ObservableCollection<BlockNotificationItem> ActiveNotifList =>
        PanelHardware.Visibility == Visibility.Visible ? _hardwareNotifs : _blockNotifs;

    public MainWindow()
    {
        InitializeComponent();
        BindLists();
        PopulateDnsPresets();
        LoadViewPref();
        ApplyComputerView();
        RefreshThemePicker();
        ThemeService.ThemeChanged += (_, _) => OnThemeChanged();
        CreateTray();
        ApplyLocalVersionUi();
        PanelMining.Notice += (who, title, text) =>
        {
            text = string.IsNullOrWhiteSpace(text) ? title : text;
            _blockNotifs.Insert(0, new BlockNotificationItem { IsMining = true, ComputerName = who, Target = title, DetailOverride = text, TimeLocal = DateTime.Now });
            while (_blockNotifs.Count > 200)
                _blockNotifs.RemoveAt(_blockNotifs.Count - 1);
            ApplyNotifPanelState();
            try { _tray?.ShowBalloonTip(4000, who + " · " + title, text, Forms.ToolTipIcon.Info); }
            catch { }
        };

        var url = ServerApiClient.LoadOrCreateConnection();
        AdminUrlBox.Text = url;
        TryConnect(url);
        ShowPanel("computers");

        StartTimer(TimeSpan.FromSeconds(4), PollBlockNotificationsAsync);
        StartTimer(TimeSpan.FromSeconds(20), async () =>
        {
            await ProbeServerAsync();
            if (DateTime.UtcNow - _lastUpdateCheckUtc > TimeSpan.FromHours(6))
                await CheckForUpdateAsync(silent: true);
        });
    }

    private static void StartTimer(TimeSpan interval, Func<Task> tick)
    {
        var timer = new DispatcherTimer { Interval = interval };
        timer.Tick += async (_, _) => await tick();
        timer.Start();
    }

    private void CreateTray()
    {
        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "MelroZo Web Filtre",
            Visible = true
        };
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left)
                RestoreFromTray();
        };
        _tray.BalloonTipClicked += (_, _) => RestoreFromTray();
    }

    private void RestoreFromTray()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        PanelMining.Stop();
        _tray?.Dispose();
        _tray = null;
    }

    private void Window_StateChanged(object? sender, EventArgs e) =>
        MaxBtn.Content = WindowState == WindowState.Maximized ? "❐" : "⧠";

    private void Chrome_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
            Maximize_Click(sender, e);
        else
            DragMove();
    }

    private void Maximize_Click(object sender, RoutedEventArgs e) =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseChrome_Click(object sender, RoutedEventArgs e) => Close();

    private void ExportHardwareTxt_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Donanım envanteri TXT kaydet",
            Filter = "Metin (*.txt)|*.txt|Tüm dosyalar (*.*)|*.*",
            FileName = "Donanim_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".txt",
            DefaultExt = ".txt"
        };
        if (dlg.ShowDialog() != true)
            return;
        try
        {
            File.WriteAllText(dlg.FileName, BuildHardwareTxtReport(), new System.Text.UTF8Encoding(true));
            StatusText.Text = "Donanım envanteri kaydedildi: " + dlg.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Dışarı aktarma hatası");
        }
    }

    private void NotifToggle_Click(object sender, MouseButtonEventArgs e)
    {
        NotifBody.Visibility = NotifBody.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        ApplyNotifPanelState();
    }

    private void SyncNotifListSource()
    {
        BlockNotifList.ItemsSource = ActiveNotifList;
        ApplyNotifPanelState();
    }

    private void ApplyNotifPanelState()
    {
        var hardware = ActiveNotifList == _hardwareNotifs;
        NotifChevron.Text = NotifBody.Visibility == Visibility.Visible ? "▾" : "▸";
        NotifCountText.Text = hardware
            ? $"Donanım uyarıları ({_hardwareNotifs.Count})"
            : $"Engellenen erişimler ({_blockNotifs.Count})";
        NotifHintText.Text = hardware
            ? "UEFI, Secure Boot, TPM ve ağ hızı uyarıları."
            : "«İzin ver» siteyi izinli listeye ekler.";
    }

    // Lists and their item templates, built in code like the rest of the window.
    private void BindLists()
    {
        var computerMenu = new ContextMenu();
        computerMenu.Opened += ComputerContextMenu_Opened;
        computerMenu.Items.Add(AgeItems(new MenuItem { Header = "Yaş grubu" }, AgeGroupMenu_Click));
        computerMenu.Items.Add(MenuEntry("Uzaktan bağlan", RemoteConnectMenu_Click));
        computerMenu.Items.Add(new Separator());
        computerMenu.Items.Add(MenuEntry("Listeden sil", DeleteComputerMenu_Click));

        var online = Res("OnlineBrushConverter");
        var tile = Card(Orientation.Vertical, ComputerTile_MouseDown, computerMenu,
            BoundDot("Online", online), BoundText("DisplayName"), BoundText("FilterStatus"), BoundText("AgeGroupBlockMin", "Yaş +{0}"));
        tile.SetBinding(Border.BorderBrushProperty, new Binding("FilterEnabled") { Converter = Res("HealthyBrushConverter") });
        tile.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        Bind(ComputerIcons, _computers, tile, wrap: true);
        Bind(ComputerList, _computers, Card(Orientation.Horizontal, ComputerListItem_MouseDown, computerMenu,
            BoundDot("Online", online), BoundText("DisplayName"), BoundText("IpAddress"),
            BoundText("FilterStatus", brushPath: "FilterHealthy", converter: Res("HealthyBrushConverter")),
            BoundText("NetworkSpeed", brushPath: "NetworkBelow1Gbit", converter: Res("SlowNetBrushConverter")),
            BoundText("AgentVersion", "v{0}")));

        var ageRow = new List<FrameworkElementFactory>
        {
            BoundText("DisplayName"), BoundText("OnlineLabel", brushPath: "OnlineBrush"), BoundText("AgeLabel")
        };
        foreach (var age in AgeChoices)
        {
            var b = F<Button>();
            b.SetValue(ContentControl.ContentProperty, age == 0 ? "Yok" : "+" + age);
            b.SetValue(TagProperty, age.ToString());
            b.SetValue(MarginProperty, new Thickness(2));
            b.SetBinding(BackgroundProperty, new Binding("Bg" + age));
            b.SetBinding(ForegroundProperty, new Binding("Fg" + age));
            b.SetBinding(BorderBrushProperty, new Binding("Br" + age));
            b.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(AgePanelAgeBtn_Click));
            ageRow.Add(b);
        }
        Bind(AgeGroupList, _agePcs, Card(Orientation.Horizontal, null, (ContextMenu)AgeItems(new ContextMenu(), AgePanelMenu_Click), ageRow.ToArray()));

        var theme = F<Border>(F<StackPanel>(BoundText("Name", brushPath: "TextBrush"), BoundText("Description", brushPath: "MutedBrush")));
        theme.SetBinding(Border.BackgroundProperty, new Binding("PanelBrush"));
        theme.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush"));
        theme.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        var themeCard = Card(Orientation.Vertical, ThemeCard_Click, null, theme);
        themeCard.SetBinding(TagProperty, new Binding("Id"));
        ThemePicker.ItemsPanel = new ItemsPanelTemplate(F<WrapPanel>());
        ThemePicker.ItemTemplate = new DataTemplate { VisualTree = themeCard };

        var allow = F<Button>();
        allow.SetValue(ContentControl.ContentProperty, "İzin ver");
        allow.SetBinding(TagProperty, new Binding());
        allow.SetBinding(VisibilityProperty, new Binding("CanAllow") { Converter = new BooleanToVisibilityConverter() });
        allow.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(AllowFromNotif_Click));
        BlockNotifList.ItemTemplate = new DataTemplate
        {
            VisualTree = Card(Orientation.Horizontal, null, null, BoundText("TimeText"), BoundText("DisplayText"), BoundText("DetailText"), allow)
        };

        Bind(UsageList, _usageRows, Card(Orientation.Horizontal, null, null, BoundDot("Online", online), BoundText("Name"),
            BoundText("TotalText", "Toplam {0}"), BoundText("DownloadText", "↓ {0}"), BoundText("UploadText", "↑ {0}")));
        Bind(TempIconList, _tempView, Card(Orientation.Vertical, null, null, BoundText("DisplayName"),
            BoundText("DominantTemperature", "{0:0} °C", "TemperatureLevel", new TempLevelBrushConverter()),
            BoundText("CpuTemperature", "CPU {0:0} °C"), BoundText("GpuTemperature", "GPU {0:0} °C")), wrap: true);

        TempListHost.ItemsSource = _tempView;
        TempReportGrid.ItemsSource = _tempReportRows;
        LogsGrid.ItemsSource = _logs;
        AllowedList.ItemsSource = _allowed;
        BlockedList.ItemsSource = _blocked;
        AllowedList.DisplayMemberPath = BlockedList.DisplayMemberPath = "Domain";
        KeywordList.ItemsSource = _keywords;
        TitleKeywordList.ItemsSource = _titleKeywords;
        KeywordList.DisplayMemberPath = TitleKeywordList.DisplayMemberPath = "Keyword";
        foreach (var sort in new[] { "Ada göre", "En sıcak", "CPU", "GPU" })
            TempSortBox.Items.Add(sort);
        TempSortBox.SelectedIndex = 1;
    }

    private static void Bind(ItemsControl list, System.Collections.IEnumerable items, FrameworkElementFactory card, bool wrap = false)
    {
        list.ItemsSource = items;
        list.ItemTemplate = new DataTemplate { VisualTree = card };
        if (wrap)
            list.ItemsPanel = new ItemsPanelTemplate(F<WrapPanel>());
    }

    private static ItemsControl AgeItems(ItemsControl parent, RoutedEventHandler click)
    {
        foreach (var age in AgeChoices)
            parent.Items.Add(MenuEntry(age == 0 ? "Yaş engeli yok" : "+" + age, click, age.ToString()));
        return parent;
    }

    private static MenuItem MenuEntry(string header, RoutedEventHandler click, string? tag = null)
    {
        var item = new MenuItem { Header = header, Tag = tag };
        item.Click += click;
        return item;
    }

    private static IValueConverter Res(string key) => (IValueConverter)Application.Current.Resources[key];

    private static FrameworkElementFactory F<T>(params FrameworkElementFactory[] children)
    {
        var f = new FrameworkElementFactory(typeof(T));
        foreach (var child in children)
            f.AppendChild(child);
        return f;
    }

    /// <summary>An item card whose Tag is the item, as the item handlers expect.</summary>
    private static FrameworkElementFactory Card(Orientation orientation, MouseButtonEventHandler? down, ContextMenu? menu,
        params FrameworkElementFactory[] parts)
    {
        var panel = F<StackPanel>(parts);
        panel.SetValue(StackPanel.OrientationProperty, orientation);
        var card = F<Border>(panel);
        card.SetBinding(TagProperty, new Binding());
        card.SetValue(Border.PaddingProperty, new Thickness(6));
        card.SetValue(MarginProperty, new Thickness(3));
        card.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        card.SetResourceReference(Border.BackgroundProperty, "StudioPanel");
        if (orientation == Orientation.Vertical)
            card.SetValue(WidthProperty, 170.0);
        if (menu != null)
            card.SetValue(ContextMenuProperty, menu);
        if (down != null)
            card.AddHandler(MouseLeftButtonDownEvent, down);
        return card;
    }

    private static FrameworkElementFactory BoundText(string path, string? format = null, string? brushPath = null, IValueConverter? converter = null)
    {
        var text = F<TextBlock>();
        text.SetBinding(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
        text.SetValue(MarginProperty, new Thickness(4, 1, 4, 1));
        text.SetValue(MinWidthProperty, 90.0);
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        if (brushPath != null)
            text.SetBinding(TextBlock.ForegroundProperty, new Binding(brushPath) { Converter = converter });
        else
            text.SetResourceReference(TextBlock.ForegroundProperty, "StudioText");
        return text;
    }

    private static FrameworkElementFactory BoundDot(string path, IValueConverter converter)
    {
        var dot = F<Ellipse>();
        dot.SetValue(WidthProperty, 10.0);
        dot.SetValue(HeightProperty, 10.0);
        dot.SetValue(MarginProperty, new Thickness(4));
        dot.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        dot.SetBinding(Shape.FillProperty, new Binding(path) { Converter = converter });
        return dot;
    }
}
