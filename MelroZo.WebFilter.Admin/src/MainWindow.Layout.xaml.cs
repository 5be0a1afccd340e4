/*
 * Builds the whole window in code rather than markup: a borderless shell with its own title bar, a
 * sidebar of status rows and page buttons, an update banner, a page header, twelve content panels
 * stacked in one cell, and a collapsible block-notification strip. Each control that other members
 * of this partial class read or change is kept in an internal field. Handlers such as Nav_Click
 * and TempView_Click are wired by name, and a Tag on the sender tells them which choice was made.
 * Small static factories give controls uniform margins and compose rows, columns, overlays and
 * docked layouts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelroZo.WebFilter.Admin;

public partial class MainWindow : Window
{
    /// <summary>
    /// The order here sets the order of the sidebar buttons. Each Page string becomes the Tag of
    /// its button, so the single Nav_Click handler can tell the pages apart.
    /// </summary>
    private static readonly (string Page, string Label)[] NavPages =
    {
        ("computers", "Computers"),
        ("agegroups", "Age Groups"),
        ("hardware", "Hardware"),
        ("temperatures", "Temperature"),
        ("license", "License"),
        ("mining", "Mining"),
        ("usage", "Usage"),
        ("sites", "Sites"),
        ("keywords", "Keywords"),
        ("limits", "Settings"),
        ("logs", "Logs"),
        ("server", "Server"),
    };

    /// <summary>
    /// These fields are assigned only inside InitializeComponent and stay null until it has run.
    /// </summary>
    internal Border ShellBorder, ShellInner, SideBar, UpdateBanner;
    internal Button MaxBtn, UpdateNowBtn, ServerPanelUpdateBtn;
    internal TextBlock AdminVersionText, ServerVersionText, ServerStatusLabel, LicenseStatusLabel, OyunMenuStatusLabel;
    internal Ellipse ServerStatusDot, LicenseStatusDot, OyunMenuStatusDot;
    internal TextBlock UpdateBannerTitle, UpdateBannerDetail, PageTitle, StatusText;

    internal DockPanel PanelComputers;
    internal Border BtnViewIcons, BtnViewList;
    internal TextBlock BtnViewIconsText, BtnViewListText, ComputerCountText, ComputersHintText;
    internal ScrollViewer ComputerIconsHost, ComputerListHost;
    internal ItemsControl ComputerIcons, ComputerList;

    internal DockPanel PanelAgeGroups;
    internal TextBlock AgeGroupCountText, AgeGroupHintText, AgeGroupEmptyText;
    internal ScrollViewer AgeGroupScroll;
    internal ItemsControl AgeGroupList;

    internal DockPanel PanelHardware;
    internal TextBlock HardwareCountText;
    internal DataGrid HardwareGrid;

    /// <summary>
    /// TempLiveHost and TempReportHost share one Grid cell. The report host starts collapsed, so
    /// the live view shows first.
    /// </summary>
    internal DockPanel PanelTemperature, TempLiveHost, TempReportHost;
    internal Border TempTabLive, TempTabReport, TempViewIcon, TempViewList, TempReportDay1, TempReportDay7;
    internal TextBlock TempTabLiveText, TempTabReportText, TempSummaryLine, TempViewIconText, TempViewListText, TempReportDay1Text, TempReportDay7Text;
    internal CheckBox TempMonitoringEnabled;
    internal TextBox TempSearchBox;
    internal ComboBox TempSortBox;
    internal ScrollViewer TempIconHost;
    internal ItemsControl TempIconList;
    internal DataGrid TempListHost, TempReportGrid;
    internal TextBlock TempRepHottestPc, TempRepHottestPeak, TempRepMaxGpu, TempRepWarnMin, TempRepCritMin;

    internal ScrollViewer PanelLicense;
    internal Border LicenseStatusCard, LicenseCertPreview;
    internal TextBlock LicenseActiveText, LicenseDaysText, LicensePlanText;
    /// <summary>
    /// These are Runs inside one TextBlock, so the number and the date flow inline after the fixed
    /// "No:" and "Date:" labels.
    /// </summary>
    internal Run CertNoText, CertIssueText;
    internal TextBlock CertCafeText, CertOwnerText, CertAddressText, CertMailText, CertPhoneText, CertStartText, CertEndText, CertUsageText;
    internal TextBlock LicenseSourceText, LicenseOyunMenuUrlText, LicenseErrorText;

    internal MiningView PanelMining;

    internal DockPanel PanelUsage;
    internal Border UsageDay0, UsageDay1, UsageDay7, UsageDay30;
    internal TextBlock UsageDay0Text, UsageDay1Text, UsageDay7Text, UsageDay30Text, UsagePeriodHint;
    internal TextBlock UsageCafeDownSpeed, UsageCafeUpSpeed, UsageTotalDown, UsageTotalUp, UsageOnlineCount, UsageTopName, UsageTopTotal;
    internal ItemsControl UsageList;

    internal Grid PanelSites;
    internal TextBox AllowedInput, BlockedInput;
    internal ListBox AllowedList, BlockedList;

    internal DockPanel PanelKeywords;
    internal TextBox KeywordInput, WeightInput, TitleKeywordInput, TitleWeightInput;
    internal ListBox KeywordList, TitleKeywordList;

    internal ScrollViewer PanelLimits;
    internal ItemsControl ThemePicker;
    internal PasswordBox ClientPasswordBox, ServerUninstallPasswordBox;
    internal TextBox ClientPasswordTextBox, SettingsPortBox, OyunMenuApiUrlBox, BlockedExtensionsBox, DnsPrimaryBox, DnsSecondaryBox;
    internal TextBox ExportHourBox, ExportMinuteBox, ExportPathBox, RetentionBox, ThresholdBox, UploadBox, DownloadBox;
    internal CheckBox ShowClientPassword, EngineEnabled, ContentFilterEnabled, WindowCloseEnabled, KeywordBlockDefault, ShowNotifications;
    internal CheckBox HardwareAlertsEnabled, BlocklistSocialEnabled, BlocklistGamblingEnabled;
    internal CheckBox BrowserForceSafeSearch, BrowserForceYoutubeRestrict, BrowserSafeBrowsing, BrowserBlockDoh;
    internal CheckBox DnsLockEnabled, Ipv6Disabled, IpLogAutoExport;
    internal TextBlock ClientPasswordHint, OyunMenuApiHint, BlocklistSocialHint, DnsFilterHint, SettingsExtraHint;
    internal StackPanel FilterKeysBody, FamilyOptionsPanel;
    internal Border BrowserProtectCard, DnsLockCard;
    internal RadioButton BrowserModeActive, BrowserModePassive;
    internal ComboBox DnsPresetBox;

    internal DockPanel PanelLogs;
    internal ComboBox LogsComputerBox;
    internal DatePicker LogsFromDate, LogsToDate;
    internal TextBlock LogsFilterHint;
    internal DataGrid LogsGrid;

    internal StackPanel PanelServer;
    internal TextBlock ServerPanelAdminVer, ServerPanelServerVer, UpdateCheckStatusText;
    internal TextBox AdminUrlBox, ListenIpBox, ListenPortBox, ClientHintBox;

    internal Border NotifToggleBar, NotifBody;
    internal TextBlock NotifChevron, NotifCountText, NotifHintText;
    internal ListBox BlockNotifList;

    /// <summary>
    /// With WindowStyle.None there is no system title bar. The chrome Border's mouse-down handler
    /// and its three buttons stand in for it. Every DockPanel here adds its docked children before
    /// the last child, which fills the remaining space. Banner, header and notifications wrap the
    /// panel Grid in main, and chrome and sidebar wrap main in body. After building, every panel
    /// except PanelComputers is collapsed.
    /// </summary>
    private void InitializeComponent()
    {
        WindowStyle = WindowStyle.None;
        Closing += Window_Closing;
        StateChanged += Window_StateChanged;

        // Title bar
        var chrome = new Border { Height = 36, Background = Brushes.Transparent };
        chrome.MouseLeftButtonDown += Chrome_MouseDown;
        MaxBtn = Btn("⧠", Maximize_Click);
        var chromeButtons = Row(Btn("—", Minimize_Click), MaxBtn, Btn("✕", CloseChrome_Click));
        chromeButtons.HorizontalAlignment = HorizontalAlignment.Right;
        chrome.Child = chromeButtons;

        // Sidebar
        var statusCard = Tab(Column(
            Row(ServerStatusDot = Dot(), ServerStatusLabel = NewText()),
            Row(LicenseStatusDot = Dot(), LicenseStatusLabel = NewText()),
            Row(OyunMenuStatusDot = Dot(), OyunMenuStatusLabel = NewText())), SidebarStatus_Click);
        var nav = Column();
        foreach (var (page, label) in NavPages)
            nav.Children.Add(Btn(label, Nav_Click, page));
        SideBar = new Border { Width = 220, Child = Column(AdminVersionText = NewText(), ServerVersionText = NewText(), statusCard, nav) };

        // Update banner
        UpdateNowBtn = Btn("Update now", UpdateNow_Click);
        var bannerButtons = Row(UpdateNowBtn, Btn("Later", UpdateDismiss_Click));
        var bannerBody = new DockPanel();
        DockPanel.SetDock(bannerButtons, Dock.Right);
        bannerBody.Children.Add(bannerButtons);
        bannerBody.Children.Add(Column(UpdateBannerTitle = NewText(), UpdateBannerDetail = NewText()));
        UpdateBanner = new Border { Visibility = Visibility.Collapsed, Padding = new Thickness(10), Child = bannerBody };

        // Page header
        PageTitle = NewText();
        PageTitle.FontSize = 20;
        var header = Row(PageTitle, Btn("Refresh", Refresh_Click), StatusText = NewText());

        // Computers
        ComputerIconsHost = Scroll(ComputerIcons = new ItemsControl());
        ComputerListHost = Scroll(ComputerList = new ItemsControl());
        ComputerListHost.Visibility = Visibility.Collapsed;
        PanelComputers = Fill(new DockPanel(), Layer(ComputerIconsHost, ComputerListHost),
            Row(BtnViewIcons = Tab(BtnViewIconsText = NewText("Icons"), ViewIcons_Click),
                BtnViewList = Tab(BtnViewListText = NewText("List"), ViewList_Click),
                ComputerCountText = NewText(),
                ComputersHintText = NewText()));

        // Age groups
        AgeGroupScroll = Scroll(AgeGroupList = new ItemsControl());
        PanelAgeGroups = Fill(new DockPanel(), Layer(AgeGroupScroll, AgeGroupEmptyText = NewText()),
            Row(AgeGroupCountText = NewText(), AgeGroupHintText = NewText()));

        // Hardware
        PanelHardware = Fill(new DockPanel(), HardwareGrid = new DataGrid(),
            Row(HardwareCountText = NewText(), Btn("Export TXT", ExportHardwareTxt_Click)));

        // Temperature
        TempMonitoringEnabled = Check("Temperature monitoring");
        TempMonitoringEnabled.Checked += TempMonitoring_Changed;
        TempMonitoringEnabled.Unchecked += TempMonitoring_Changed;
        TempSearchBox = NewBox(180);
        TempSearchBox.TextChanged += TempSearch_Changed;
        TempSortBox = new ComboBox { Width = 160, Margin = new Thickness(4) };
        TempSortBox.SelectionChanged += TempSort_Changed;
        TempIconHost = Scroll(TempIconList = new ItemsControl());
        TempListHost = new DataGrid { Visibility = Visibility.Collapsed };
        TempLiveHost = Fill(new DockPanel(), Layer(TempIconHost, TempListHost),
            Row(TempViewIcon = Tab(TempViewIconText = NewText("Icons"), TempView_Click, "icons"),
                TempViewList = Tab(TempViewListText = NewText("List"), TempView_Click, "list"),
                TempMonitoringEnabled,
                Btn("Refresh", TempRefresh_Click),
                TempSearchBox,
                TempSortBox));
        TempReportHost = Fill(new DockPanel(), TempReportGrid = new DataGrid(),
            Row(TempReportDay1 = Tab(TempReportDay1Text = NewText("1 day"), TempReportDays_Click, "1"),
                TempReportDay7 = Tab(TempReportDay7Text = NewText("7 days"), TempReportDays_Click, "7")),
            Row(TempRepHottestPc = NewText(), TempRepHottestPeak = NewText(), TempRepMaxGpu = NewText(),
                TempRepWarnMin = NewText(), TempRepCritMin = NewText()));
        TempReportHost.Visibility = Visibility.Collapsed;
        PanelTemperature = Fill(new DockPanel(), Layer(TempLiveHost, TempReportHost),
            Row(TempTabLive = Tab(TempTabLiveText = NewText("Live"), TempMode_Click, "live"),
                TempTabReport = Tab(TempTabReportText = NewText("Report"), TempMode_Click, "report")),
            TempSummaryLine = NewText());

        // License
        LicenseStatusCard = Card(Column(LicenseActiveText = NewText(), LicenseDaysText = NewText(), LicensePlanText = NewText()));
        var certHead = new TextBlock { Margin = new Thickness(4) };
        certHead.Inlines.Add(new Run("No: "));
        certHead.Inlines.Add(CertNoText = new Run());
        certHead.Inlines.Add(new Run("   Date: "));
        certHead.Inlines.Add(CertIssueText = new Run());
        LicenseCertPreview = Card(Column(certHead,
            CertCafeText = NewText(), CertOwnerText = NewText(), CertAddressText = NewText(), CertMailText = NewText(),
            CertPhoneText = NewText(), CertStartText = NewText(), CertEndText = NewText(), CertUsageText = NewText()));
        PanelLicense = Scroll(Column(LicenseStatusCard, LicenseCertPreview,
            LicenseSourceText = NewText(), LicenseOyunMenuUrlText = NewText(),
            Row(Btn("Check license", LicenseCheck_Click), Btn("Certificate PDF", LicensePdf_Click)),
            LicenseErrorText = NewText()));

        // Mining
        PanelMining = new MiningView();

        // Usage
        PanelUsage = Fill(new DockPanel(), Scroll(UsageList = new ItemsControl()),
            Row(UsageDay0 = Tab(UsageDay0Text = NewText("Today"), UsagePeriod_Click, "0"),
                UsageDay1 = Tab(UsageDay1Text = NewText("1 day"), UsagePeriod_Click, "1"),
                UsageDay7 = Tab(UsageDay7Text = NewText("7 days"), UsagePeriod_Click, "7"),
                UsageDay30 = Tab(UsageDay30Text = NewText("30 days"), UsagePeriod_Click, "30")),
            UsagePeriodHint = NewText(),
            Row(UsageCafeDownSpeed = NewText(), UsageCafeUpSpeed = NewText(), UsageTotalDown = NewText(), UsageTotalUp = NewText(),
                UsageOnlineCount = NewText(), UsageTopName = NewText(), UsageTopTotal = NewText()));

        // Sites
        PanelSites = new Grid();
        PanelSites.ColumnDefinitions.Add(new ColumnDefinition());
        PanelSites.ColumnDefinitions.Add(new ColumnDefinition());
        var allowedColumn = Fill(new DockPanel(), AllowedList = new ListBox(),
            NewText("Allowed sites"),
            Row(AllowedInput = NewBox(240), Btn("Add", AddAllowed_Click), Btn("Remove", RemoveAllowed_Click)));
        var blockedColumn = Fill(new DockPanel(), BlockedList = new ListBox(),
            NewText("Blocked sites"),
            Row(BlockedInput = NewBox(240), Btn("Add", AddBlocked_Click), Btn("Remove", RemoveBlocked_Click)));
        Grid.SetColumn(blockedColumn, 1);
        PanelSites.Children.Add(allowedColumn);
        PanelSites.Children.Add(blockedColumn);

        // Keywords
        var keywordColumns = new UniformGrid { Columns = 2 };
        keywordColumns.Children.Add(Fill(new DockPanel(), KeywordList = new ListBox(),
            NewText("Content keywords"),
            Row(KeywordInput = NewBox(200), WeightInput = NewBox(50), Btn("Add", AddKeyword_Click), Btn("Remove", RemoveKeyword_Click))));
        keywordColumns.Children.Add(Fill(new DockPanel(), TitleKeywordList = new ListBox(),
            NewText("Window title keywords"),
            Row(TitleKeywordInput = NewBox(200), TitleWeightInput = NewBox(50), Btn("Add", AddTitleKeyword_Click), Btn("Remove", RemoveTitleKeyword_Click))));
        PanelKeywords = Fill(new DockPanel(), keywordColumns);

        // Settings
        ThemePicker = new ItemsControl();
        ClientPasswordBox = new PasswordBox { Width = 200, Margin = new Thickness(4) };
        ClientPasswordTextBox = NewBox(200);
        ClientPasswordTextBox.Visibility = Visibility.Collapsed;
        ShowClientPassword = Check("Show");
        ShowClientPassword.Checked += ShowClientPassword_Changed;
        ShowClientPassword.Unchecked += ShowClientPassword_Changed;
        EngineEnabled = Check("Filter engine enabled");
        EngineEnabled.Checked += EngineEnabled_Changed;
        EngineEnabled.Unchecked += EngineEnabled_Changed;
        FilterKeysBody = Column(
            ContentFilterEnabled = Check("Content filter"),
            WindowCloseEnabled = Check("Close matching windows"),
            KeywordBlockDefault = Check("Block keywords by default"),
            ShowNotifications = Check("Show notifications"),
            HardwareAlertsEnabled = Check("Hardware alerts"),
            BlocklistSocialEnabled = Check("Block social media"),
            BlocklistGamblingEnabled = Check("Block gambling"),
            BlocklistSocialHint = NewText(),
            Btn("Refresh blocklist", RefreshBlocklist_Click));
        BrowserModeActive = new RadioButton { Content = "Active", Margin = new Thickness(4) };
        BrowserModeActive.Checked += BrowserProtectMode_Changed;
        BrowserModePassive = new RadioButton { Content = "Passive", Margin = new Thickness(4) };
        BrowserModePassive.Checked += BrowserProtectMode_Changed;
        FamilyOptionsPanel = Column(
            BrowserForceSafeSearch = Check("Force SafeSearch"),
            BrowserForceYoutubeRestrict = Check("YouTube restricted mode"),
            BrowserSafeBrowsing = Check("Safe Browsing"),
            BrowserBlockDoh = Check("Block DNS over HTTPS"));
        BrowserProtectCard = Card(Column(NewText("Browser protection"),
            Row(BrowserModeActive, BrowserModePassive),
            FamilyOptionsPanel,
            Labeled("Blocked extensions", BlockedExtensionsBox = NewBox(300))));
        DnsLockEnabled = Check("DNS lock");
        DnsLockEnabled.Checked += DnsLockEnabled_Changed;
        DnsLockEnabled.Unchecked += DnsLockEnabled_Changed;
        DnsPresetBox = new ComboBox { Width = 200, Margin = new Thickness(4) };
        DnsPresetBox.SelectionChanged += DnsPresetBox_SelectionChanged;
        DnsLockCard = Card(Column(DnsLockEnabled,
            Ipv6Disabled = Check("Disable IPv6"),
            DnsPresetBox,
            DnsFilterHint = NewText(),
            Labeled("Primary DNS", DnsPrimaryBox = NewBox(160)),
            Labeled("Secondary DNS", DnsSecondaryBox = NewBox(160))));
        PanelLimits = Scroll(Column(
            ThemePicker,
            Labeled("Client password", Row(ClientPasswordBox, ClientPasswordTextBox, ShowClientPassword)),
            ClientPasswordHint = NewText(),
            Labeled("Port", SettingsPortBox = NewBox(80)),
            Labeled("OyunMenu API URL", OyunMenuApiUrlBox = NewBox(300)),
            OyunMenuApiHint = NewText(),
            EngineEnabled,
            FilterKeysBody,
            BrowserProtectCard,
            DnsLockCard,
            IpLogAutoExport = Check("Export IP logs automatically"),
            Row(NewText("Time"), ExportHourBox = NewBox(40), NewText(":"), ExportMinuteBox = NewBox(40)),
            Row(Btn("Browse", BrowseExportPath_Click), ExportPathBox = NewBox(300)),
            Labeled("Retention (days)", RetentionBox = NewBox(60)),
            Btn("Export logs now", ExportLogsNow_Click),
            Btn("Save", SaveSettings_Click),
            SettingsExtraHint = NewText(),
            Labeled("Uninstall password", ServerUninstallPasswordBox = new PasswordBox { Width = 200, Margin = new Thickness(4) }),
            Btn("Uninstall server", UninstallServer_Click),
            Labeled("Threshold", ThresholdBox = NewBox(80)),
            Labeled("Upload limit", UploadBox = NewBox(80)),
            Labeled("Download limit", DownloadBox = NewBox(80))));

        // Logs
        LogsFromDate = new DatePicker { Margin = new Thickness(4) };
        LogsFromDate.SelectedDateChanged += LogsFilter_Changed;
        LogsToDate = new DatePicker { Margin = new Thickness(4) };
        LogsToDate.SelectedDateChanged += LogsFilter_Changed;
        PanelLogs = Fill(new DockPanel(), LogsGrid = new DataGrid(),
            Row(LogsComputerBox = new ComboBox { Width = 180, Margin = new Thickness(4) },
                LogsFromDate,
                LogsToDate,
                Btn("Today", LogsToday_Click),
                Btn("7 days", LogsLast7_Click),
                Btn("30 days", LogsLast30_Click),
                Btn("Refresh", LogsRefresh_Click),
                Btn("CSV", ExportLogsCsv_Click),
                Btn("TXT", ExportLogsTxt_Click),
                Btn("Clear", LogsClear_Click)),
            LogsFilterHint = NewText());

        // Server
        ServerPanelUpdateBtn = Btn("Update", UpdateNow_Click);
        PanelServer = Column(
            ServerPanelAdminVer = NewText(),
            ServerPanelServerVer = NewText(),
            UpdateCheckStatusText = NewText(),
            Row(Btn("Check for updates", CheckUpdate_Click), ServerPanelUpdateBtn),
            Row(AdminUrlBox = NewBox(300), Btn("Connect", Connect_Click)),
            Row(ListenIpBox = NewBox(160), ListenPortBox = NewBox(80), Btn("Save", SaveListen_Click)),
            Row(ClientHintBox = NewBox(400), Btn("Copy", CopyHint_Click)));

        // Block notifications
        NotifToggleBar = Tab(Row(NotifChevron = NewText("▸"), NotifCountText = NewText()), NotifToggle_Click);
        NotifBody = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = Fill(new DockPanel(), BlockNotifList = new ListBox { MaxHeight = 200 },
                Row(Btn("Clear", ClearNotifications_Click), NotifHintText = NewText())),
        };
        var notifications = Column(NotifToggleBar, NotifBody);

        // Content area
        var panels = Layer(PanelComputers, PanelAgeGroups, PanelHardware, PanelTemperature, PanelLicense, PanelMining,
            PanelUsage, PanelSites, PanelKeywords, PanelLimits, PanelLogs, PanelServer);
        foreach (UIElement panel in panels.Children)
            if (panel != PanelComputers) panel.Visibility = Visibility.Collapsed;

        var main = new DockPanel();
        DockPanel.SetDock(UpdateBanner, Dock.Top);
        main.Children.Add(UpdateBanner);
        DockPanel.SetDock(header, Dock.Top);
        main.Children.Add(header);
        DockPanel.SetDock(notifications, Dock.Bottom);
        main.Children.Add(notifications);
        main.Children.Add(panels);

        var body = new DockPanel();
        DockPanel.SetDock(chrome, Dock.Top);
        body.Children.Add(chrome);
        DockPanel.SetDock(SideBar, Dock.Left);
        body.Children.Add(SideBar);
        body.Children.Add(main);

        ShellInner = new Border { Child = body };
        ShellBorder = new Border { Child = ShellInner };
        Content = ShellBorder;
    }

    /// <summary>
    /// Wrapping lets long status or hint text break onto new lines rather than run past the panel
    /// width. The text defaults to empty so later code can fill it.
    /// </summary>
    private static TextBlock NewText(string text = "") =>
        new() { Text = text, Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };

    private static TextBox NewBox(double width) => new() { Width = width, Margin = new Thickness(4) };

    private static CheckBox Check(string content) => new() { Content = content, Margin = new Thickness(4) };

    /// <summary>
    /// A 10×10 gray circle used as a status indicator beside a label.
    /// </summary>
    private static Ellipse Dot() => new() { Width = 10, Height = 10, Fill = Brushes.Gray, Margin = new Thickness(4) };

    private static Button Btn(string content, RoutedEventHandler click, object? tag = null)
    {
        // Tag is null unless given. For navigation and period buttons it carries the key that the
        // shared handler reads.
        var button = new Button { Content = content, Tag = tag, Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4) };
        button.Click += click;
        return button;
    }

    private static Border Tab(UIElement child, MouseButtonEventHandler click, object? tag = null)
    {
        // The transparent Background matters. A Border with no background is not hit-tested on its
        // empty padding, so clicks there would not reach the tab.
        var tab = new Border { Child = child, Tag = tag, Background = Brushes.Transparent, Cursor = Cursors.Hand, Padding = new Thickness(8, 4, 8, 4) };
        // The handler fires on button release, not on press.
        tab.MouseLeftButtonUp += click;
        return tab;
    }

    private static Border Card(UIElement child) =>
        new() { Child = child, Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 8) };

    private static ScrollViewer Scroll(UIElement content) =>
        new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    private static StackPanel Row(params UIElement[] items) => Stack(Orientation.Horizontal, items);

    private static StackPanel Column(params UIElement[] items) => Stack(Orientation.Vertical, items);

    /// <summary>
    /// Children are added in array order, so Row lays them out left to right and Column top to
    /// bottom.
    /// </summary>
    private static StackPanel Stack(Orientation orientation, UIElement[] items)
    {
        var panel = new StackPanel { Orientation = orientation };
        foreach (var item in items)
            panel.Children.Add(item);
        return panel;
    }

    /// <summary>
    /// The fixed 160 label width lines up the input boxes of consecutive Labeled rows.
    /// </summary>
    private static StackPanel Labeled(string label, UIElement input) =>
        Row(new TextBlock { Text = label, Width = 160, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center }, input);

    /// <summary>
    /// A Grid without row or column definitions places every child in the same cell, and later
    /// children draw on top. Which layer shows depends only on the Visibility of each child.
    /// </summary>
    private static Grid Layer(params UIElement[] items)
    {
        var grid = new Grid();
        foreach (var item in items)
            grid.Children.Add(item);
        return grid;
    }

    /// <summary>
    /// Every top item is docked to the top in argument order, so the first one sits highest. For
    /// example, Fill(panel, grid, a, b) puts a at the top, b under it, and grid in the space left
    /// below.
    /// </summary>
    private static DockPanel Fill(DockPanel panel, UIElement fill, params UIElement[] top)
    {
        foreach (var item in top)
        {
            DockPanel.SetDock(item, Dock.Top);
            panel.Children.Add(item);
        }
        // This must be the last child, because DockPanel's default LastChildFill gives only the
        // final child the remaining area.
        panel.Children.Add(fill);
        return panel;
    }
}
