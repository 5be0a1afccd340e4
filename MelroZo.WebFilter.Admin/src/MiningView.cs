namespace MelroZo.WebFilter.Admin;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelroZo.WebFilter.Contracts;

public partial class MiningView : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly ObservableCollection<MiningPcRow> _rows = new();
    private ServerApiClient? _api;
    private bool _filling;
    private bool _reloading;
    private MiningPcRow? _detail;
    private long _editingCoinId;
    private bool _noticesPrimed;
    private bool _lastEnabled;
    private readonly Dictionary<long, string> _noteKind = new();
    private readonly Dictionary<string, (double? Rate, DateTime At)> _poolRates = new(StringComparer.Ordinal);
    private readonly HashSet<string> _seenErrors = new();
    private string _suggestedPool = "";
    private long _ocForId;
    private long _ocCoinId;
    private long _ocLoadingId;
    private long _ocLoadingCoin;
    private int _ocGen;
    private int _ocMarked = -2;
    private bool _fitQueued;
    private double _fitForWidth = -1;
    private Window? _host;
    private bool _panCafe;
    private bool _everyCafe;
    private bool _lockMonitorOff;

    public event Action<string, string, string>? Notice;

    public ObservableCollection<MiningCoinDto> Coins { get; } = new();

    public MiningView()
    {
        this.InitializeComponent();
        this.DataContext = this;
        this.LiveGrid.ItemsSource = this._rows;
        this.WorkGrid.ItemsSource = this._rows;
        this.ReadyList.ItemsSource = MiningCoinCatalog.All;
        this.PoolChoice.ItemsSource = MiningCoinCatalog.Pools;
        this._timer.Tick += async (_, _) => await this.ReloadAsync();
        this.Loaded += this.HookOutsideClick;
        this.Unloaded += this.UnhookOutsideClick;
        this.LiveGrid.SizeChanged += (_, _) => this.ScheduleFitLiveColumns();
        this.ListHost.SizeChanged += (_, _) => this.ScheduleFitLiveColumns();
        this.ShowTab("live");
    }

    private void ScheduleFitLiveColumns()
    {
        if (this._fitQueued)
        {
            return;
        }

        this._fitQueued = true;
        // Queued at Loaded priority so the fit runs after the pending layout pass. The flag folds
        // a burst of SizeChanged events from the grid and its host into one fit.
        this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // Cleared before fitting, so a resize caused by the fit itself can queue one more
            // pass.
            this._fitQueued = false;
            this.FitLiveColumns();
        }));
    }

    private void HookOutsideClick(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // Loaded can fire more than once for the same window. Skipping a known window keeps the
        // handler from being added twice.
        if (window == null || window == this._host)
        {
            return;
        }

        // When the control moves to another window, the handler is removed from the old one first.
        if (this._host != null)
        {
            this._host.PreviewMouseLeftButtonDown -= this.HideDetailOnOutsideClick;
        }

        this._host = window;
        this._host.PreviewMouseLeftButtonDown += this.HideDetailOnOutsideClick;
    }

    private void UnhookOutsideClick(object sender, RoutedEventArgs e)
    {
        if (this._host == null)
        {
            return;
        }

        this._host.PreviewMouseLeftButtonDown -= this.HideDetailOnOutsideClick;
        this._host = null;
    }

    /// <summary>
    /// The preview event on the whole window sees every click before any child can mark it handled.
    /// A click outside the detail pane and outside every live-grid row clears the selection.
    /// </summary>
    private void HideDetailOnOutsideClick(object sender, MouseButtonEventArgs e)
    {
        if (this.DetailPane.Visibility != Visibility.Visible)
        {
            return;
        }

        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        if (Reaches(source, this.DetailPane) || this.ReachesLiveRow(source))
        {
            return;
        }

        this.LiveGrid.SelectedItem = null;
    }

    private bool ReachesLiveRow(System.Windows.DependencyObject node)
    {
        var seen = new HashSet<System.Windows.DependencyObject>();
        while (node is not null && seen.Add(node))
        {
            if (node is System.Windows.Controls.DataGridRow row && System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(row) == this.LiveGrid)
            {
                return true;
            }

            // A popup is not a visual child of the element it opens from, so the walk jumps to its
            // placement target. A menu opened from a row therefore counts as that row.
            if (node is System.Windows.Controls.Primitives.Popup popup)
            {
                var placed = popup.PlacementTarget;
                if (placed is not null && this.ReachesLiveRow(placed))
                {
                    return true;
                }
            }

            // Falls back to the logical parent where there is no visual parent. The seen set ends
            // the walk if the chains loop.
            node = System.Windows.Media.VisualTreeHelper.GetParent(node)
                ?? System.Windows.LogicalTreeHelper.GetParent(node);
        }

        return false;
    }

    private static bool Reaches(System.Windows.DependencyObject node, System.Windows.DependencyObject root)
    {
        var seen = new HashSet<System.Windows.DependencyObject>();
        while (node is not null && seen.Add(node))
        {
            if (ReferenceEquals(node, root))
            {
                return true;
            }

            if (node is System.Windows.Controls.Primitives.Popup popup)
            {
                var placed = popup.PlacementTarget;
                if (placed is not null && Reaches(placed, root))
                {
                    return true;
                }
            }

            node = System.Windows.Media.VisualTreeHelper.GetParent(node)
                ?? System.Windows.LogicalTreeHelper.GetParent(node);
        }

        return false;
    }

    public void Start(ServerApiClient? api)
    {
        this._api = api;
        // Without a client the timer never starts, so only the message is shown.
        if (api == null)
        {
            this.MiningError.Text = "Sunucu bağlı değil.";
            return;
        }

        this._timer.Start();
        // Loads at once instead of waiting for the first three-second tick.
        this.ReloadAsync();
    }

    public void Stop()
    {
        this._timer.Stop();
    }
}
