namespace MelroZo.WebFilter.Admin;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MelroZo.WebFilter.Contracts;

public partial class MiningView
{
    private void ShowTab(string tag)
    {
        this.LivePane.Visibility = tag == "live" ? Visibility.Visible : Visibility.Collapsed;
        this.WorkGrid.Visibility = tag == "work" ? Visibility.Visible : Visibility.Collapsed;
        this.ErrorPane.Visibility = tag == "err" ? Visibility.Visible : Visibility.Collapsed;
        this.PoolPane.Visibility = tag == "pool" ? Visibility.Visible : Visibility.Collapsed;
        this.VerPane.Visibility = tag == "ver" ? Visibility.Visible : Visibility.Collapsed;
        this.SetPane.Visibility = tag == "set" ? Visibility.Visible : Visibility.Collapsed;
        if (tag == "ver")
        {
            // Açınca kontrol et.
            this.LoadVersionsAsync();
        }
    }

    private async void CheckVersions_Click(object sender, RoutedEventArgs e)
    {
        await this.LoadVersionsAsync();
    }

    private async Task LoadVersionsAsync()
    {
        if (this._api == null)
        {
            return;
        }

        this.VerEmpty.Visibility = Visibility.Visible;
        this.VerEmpty.Text = "Bakılıyor…";
        try
        {
            var list = await this._api.GetMinerUpdatesAsync() ?? new List<MinerUpdateDto>();
            this.VerGrid.ItemsSource = list;
            this.VerEmpty.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            this.VerEmpty.Text = list.Count == 0 ? "Sürüm listesi boş." : "";
            this.MiningError.Text = "";
        }
        catch
        {
            this.VerEmpty.Text = "Sürüm bakılamadı.";
        }
    }

    private async void DownloadVersion_Click(object sender, RoutedEventArgs e)
    {
        if (this._api == null || sender is not Button button || button.DataContext is not MinerUpdateDto row || !row.Update)
        {
            return;
        }

        button.IsEnabled = false;
        this.MiningError.Text = row.Name + " sunucuya iniyor…";
        string? error;
        try
        {
            error = await this._api.DownloadMinerUpdateAsync(row.Id);
        }
        catch (Exception ex)
        {
            error = "İndirme olmadı: " + ex.Message;
        }

        await this.LoadVersionsAsync();
        this.MiningError.Text = error ?? row.Name + " indi. Masalar paketi sunucudan alacak.";
    }

    private async Task ReloadAsync()
    {
        if (this._api == null || this._filling)
        {
            return;
        }

        // Bir liste kutusu açıksa kayıt bitene kadar dokunma.
        if (ComboOpen(this))
        {
            return;
        }

        try
        {
            var desk = await this._api.GetMiningDeskAsync();
            if (desk == null)
            {
                return;
            }

            if (ComboOpen(this))
            {
                return;
            }

            this.PushNotices(desk);
            this._reloading = true;
            this._filling = true;
            var picked = this._rows.Where(r => r.Picked).Select(r => r.ComputerId).ToHashSet();
            var selectedId = (this.LiveGrid.SelectedItem as MiningPcRow)?.ComputerId;
            this.Coins.Clear();
            foreach (var c in desk.Coins)
            {
                this.Coins.Add(c);
            }

            this.CoinGrid.ItemsSource = null;
            this.CoinGrid.ItemsSource = desk.Coins;

            var errs = desk.Errors ?? new();
            this.ErrorGrid.ItemsSource = errs;
            this.ErrorEmpty.Visibility = errs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            this._rows.Clear();
            foreach (var pc in desk.Pcs)
            {
                var row = MiningPcRow.From(pc);
                row.Picked = picked.Contains(pc.ComputerId);
                row.Coins = this.Coins;
                row.FillFit(this.Coins);
                this._rows.Add(row);
            }

            if (selectedId.HasValue)
            {
                var id = selectedId.Value;
                this.LiveGrid.SelectedItem = this._rows.FirstOrDefault(r => r.ComputerId == id);
            }
            else
            {
                this.LiveGrid.SelectedIndex = -1;
            }

            var rates = await this.LoadPoolRatesAsync(desk.Coins);
            this.PaintEnteredPools(rates);
            if (!this.MouseHoldBox.IsKeyboardFocusWithin)
            {
                this.MouseHoldBox.Text = desk.MouseHoldSeconds.ToString();
            }

            if (!this.RecheckBox.IsKeyboardFocusWithin)
            {
                this.RecheckBox.Text = desk.RecheckSeconds.ToString();
            }

            this.PaintMaster(desk.Enabled);
            this.PaintCafe(desk.PanCafe, desk.EveryCafe);
            this.PaintLockMonitor(desk.LockMonitorOff);
            this.SyncPickAllText();
            this._fitForWidth = -1;
            this.ScheduleFitLiveColumns();
            if (string.IsNullOrWhiteSpace(this.MiningError.Text) || this.MiningError.Text == "Kazım listesi alınamadı.")
            {
                this.MiningError.Text = "";
            }
        }
        catch
        {
            this.MiningError.Text = "Kazım listesi alınamadı.";
        }
        finally
        {
            this._reloading = false;
            this._filling = false;
        }
    }

    private static bool ComboOpen(System.Windows.DependencyObject node)
    {
        if (node is ComboBox box && box.IsDropDownOpen)
        {
            return true;
        }

        if (node == null)
        {
            return false;
        }

        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            if (ComboOpen(VisualTreeHelper.GetChild(node, i)))
            {
                return true;
            }
        }

        return false;
    }

    private void FitLiveColumns()
    {
        if (this.LiveGrid.Columns.Count < 13)
        {
            return;
        }

        // Ekran daralınca tablo yatay kaymasın diye kolonları enine sığdır.
        var width = this.LiveGridHost.ActualWidth;
        this.LiveGrid.Columns[0].Width = new DataGridLength(44);
        this.LiveGrid.Columns[1].Width = new DataGridLength(148);
        this.LiveGrid.Columns[2].Width = new DataGridLength(1.3, DataGridLengthUnitType.Star);
        this.LiveGrid.Columns[3].Width = new DataGridLength(0.95, DataGridLengthUnitType.Star);
        this.LiveGrid.Columns[4].Width = new DataGridLength(2.0, DataGridLengthUnitType.Star);
        this.LiveGrid.Columns[5].Width = new DataGridLength(1.1, DataGridLengthUnitType.Star);
        this.LiveGrid.Columns[6].Width = new DataGridLength(0.85, DataGridLengthUnitType.Star);
        this.LiveGrid.Columns[7].Width = new DataGridLength(0.70, DataGridLengthUnitType.Star);
        this.LiveGrid.Columns[8].Width = new DataGridLength(0.70, DataGridLengthUnitType.Star);
        this.LiveGrid.Columns[9].Width = new DataGridLength(0.85, DataGridLengthUnitType.Star);
        this.LiveGrid.Columns[10].Width = new DataGridLength(0.70, DataGridLengthUnitType.Star);
        this.LiveGrid.Columns[11].Width = new DataGridLength(0.70, DataGridLengthUnitType.Star);
        this.LiveGrid.Columns[12].Width = new DataGridLength(1.6, DataGridLengthUnitType.Star);
        this._fitForWidth = width;
    }

    private void PushNotices(MiningDeskDto desk)
    {
        // İlk okumada sadece referansı dolduruyoruz.
        if (!this._noticesPrimed)
        {
            foreach (var pc in desk.Pcs)
            {
                this._noteKind[pc.ComputerId] = Kind(pc.Note);
            }

            foreach (var item in desk.Errors ?? new())
            {
                this._seenErrors.Add(item.Name + "|" + item.TimeText + "|" + item.Message);
            }

            this._lastEnabled = desk.Enabled;
            this._noticesPrimed = true;
            return;
        }

        if (this._lastEnabled != desk.Enabled)
        {
            this.Notice?.Invoke("Kafe", desk.Enabled ? "Kazım açıldı" : "Kazım kapatıldı", desk.Enabled ? "Başlatılmış masalar mouse yoksa kazıma döner." : "Bütün masalar durdu. Masa ayarları duruyor.");
            this._lastEnabled = desk.Enabled;
        }

        foreach (var pc in desk.Pcs)
        {
            var kind = Kind(pc.Note);
            if (this._noteKind.TryGetValue(pc.ComputerId, out var previous) && previous == kind)
            {
                continue;
            }

            this._noteKind[pc.ComputerId] = kind;
            var title = TitleFor(kind);
            if (title != null)
            {
                this.Notice?.Invoke(pc.Name, title, string.IsNullOrWhiteSpace(pc.Note) ? title : pc.Note);
            }
        }

        foreach (var item in desk.Errors ?? new())
        {
            var key = item.Name + "|" + item.TimeText + "|" + item.Message;
            if (this._seenErrors.Add(key))
            {
                this.Notice?.Invoke(item.Name, "Kazım hatası", item.Message);
            }
        }
    }

    // Notu düz metin olarak eşleştirmek yerine önce sınıfa çevirip sonra karar veriyoruz.
    private static string Kind(string? note)
    {
        var n = note ?? "";
        if (n.StartsWith("Kazıyor", StringComparison.Ordinal))
        {
            return "run";
        }

        if (n.StartsWith("Mouse", StringComparison.Ordinal))
        {
            return "mouse";
        }

        if (n.StartsWith("Duraklat", StringComparison.Ordinal))
        {
            return "pause";
        }

        if (n.StartsWith("Durdur", StringComparison.Ordinal))
        {
            return "stop";
        }

        if (n.StartsWith("Kazım kapalı", StringComparison.Ordinal))
        {
            return "off";
        }

        if (n.StartsWith("Bilgisayar kapalı", StringComparison.Ordinal))
        {
            return "off";
        }

        if (n.StartsWith("Program kapandı", StringComparison.Ordinal) || n.StartsWith("Program açılamadı", StringComparison.Ordinal) || n.Contains("dosyası yok", StringComparison.Ordinal))
        {
            return "error";
        }

        if (n.StartsWith("Başlatıldı", StringComparison.Ordinal))
        {
            return "armed";
        }

        if (n.StartsWith("Program sunucudan", StringComparison.Ordinal))
        {
            return "download";
        }

        if (n.StartsWith("Hesap açık", StringComparison.Ordinal))
        {
            return "account";
        }

        if (n.StartsWith("Kilit doğrulanıyor", StringComparison.Ordinal))
        {
            return "lock";
        }

        if (n.Contains("penceresi görülmedi", StringComparison.Ordinal))
        {
            return "unseen";
        }

        return "other";
    }

    private static string? TitleFor(string kind)
    {
        return kind switch
        {
            "run" => "Kazım başladı",
            "mouse" => "Mouse ile durdu",
            "pause" => "Duraklatıldı",
            "stop" => "Durduruldu",
            "armed" => "Başlatıldı",
            "error" => "Kazım hatası",
            "download" => "Program iniyor",
            "account" => "Hesap açık",
            "lock" => "Kilit doğrulanıyor",
            "unseen" => "Kafe penceresi görülmedi",
            _ => null,
        };
    }

    private void PaintMaster(bool enabled)
    {
        var on = (Brush)this.FindResource("StudioAccent");
        var off = (Brush)this.FindResource("StudioChip");
        var onText = (Brush)this.FindResource("StudioButtonFg");
        var offText = (Brush)this.FindResource("StudioText");
        this.MasterOn.Background = enabled ? on : off;
        this.MasterOn.Foreground = enabled ? onText : offText;
        this.MasterOff.Background = enabled ? off : on;
        this.MasterOff.Foreground = enabled ? offText : onText;
    }

    private async void Master_Click(object sender, RoutedEventArgs e)
    {
        if (this._api == null || sender is not Button button || button.Tag is not string tag)
        {
            return;
        }

        var error = await this._api.SetMiningEnabledAsync(tag == "1");
        this.MiningError.Text = error ?? "";
        if (error == null)
        {
            await this.ReloadAsync();
        }
    }

    private void PaintCafe(bool pan, bool every)
    {
        // Sunucu ikisini birden verirse pan kalır, every atılır.
        if (pan && every)
        {
            every = false;
        }

        var on = (Brush)this.FindResource("StudioAccent");
        var off = (Brush)this.FindResource("StudioChip");
        var onText = (Brush)this.FindResource("StudioButtonFg");
        var offText = (Brush)this.FindResource("StudioText");
        Paint(this.CafePan, pan);
        Paint(this.CafeEvery, every);
        Paint(this.CafeOff, !pan && !every);
        this._panCafe = pan;
        this._everyCafe = every;
        this.ShowMouseTimes();
        this.LockMonitorOff.Visibility = pan || every ? Visibility.Visible : Visibility.Collapsed;
        void Paint(Button button, bool selected)
        {
            button.Background = selected ? on : off;
            button.Foreground = selected ? onText : offText;
        }
    }

    private void ShowMouseTimes()
    {
        var cafe = this._panCafe || this._everyCafe;
        this.MouseTimes.Visibility = cafe ? Visibility.Collapsed : Visibility.Visible;
        if (cafe)
        {
            this.MouseHoldHelp.IsOpen = false;
            this.RecheckHelp.IsOpen = false;
        }
    }

    private void PaintLockMonitor(bool on)
    {
        this._lockMonitorOff = on;
        var accent = (Brush)this.FindResource("StudioAccent");
        var off = (Brush)this.FindResource("StudioChip");
        var onText = (Brush)this.FindResource("StudioButtonFg");
        var offText = (Brush)this.FindResource("StudioText");
        this.LockMonitorOff.Background = on ? accent : off;
        this.LockMonitorOff.Foreground = on ? onText : offText;
    }

    private async void CafeMode_Click(object sender, RoutedEventArgs e)
    {
        if (this._api == null || sender is not Button button || button.Tag is not string tag)
        {
            return;
        }

        var error = await this._api.SetCafeModeAsync(tag);
        this.MiningError.Text = error ?? tag switch
        {
            "pan" => "PanCafe seçili. EveryCafe kapalı. Dokunma ve devreye kapalı. Kilit kazımı yönetir.",
            "every" => "EveryCafe seçili. PanCafe kapalı. Dokunma ve devreye kapalı. Tam ekran kazımı yönetir. Kenar şeridi hesabı açık sayar.",
            _ => "Kapalı. Dokunma ve devreye açık.",
        };
        if (error == null)
        {
            await this.ReloadAsync();
        }
    }

    private async void LockMonitorOff_Click(object sender, RoutedEventArgs e)
    {
        if (this._api == null)
        {
            return;
        }

        var next = !this._lockMonitorOff;
        var error = await this._api.SetLockMonitorOffAsync(next);
        this.MiningError.Text = error ?? (next ? "Kilitte 1 dk sonra monitör kapanır. Açmak için fareye ~0,4 sn basılı tut." : "Kilitte monitör kapatma kapalı.");
        if (error == null)
        {
            await this.ReloadAsync();
        }
    }

    private async Task<Dictionary<string, double?>> LoadPoolRatesAsync(IEnumerable<MiningCoinDto> coins)
    {
        var rates = new Dictionary<string, double?>(StringComparer.Ordinal);
        if (this._api == null)
        {
            return rates;
        }

        foreach (var coin in coins)
        {
            var ticker = TickerOf(coin.Pool);
            if (ticker.Length == 0 || rates.ContainsKey(ticker))
            {
                continue;
            }

            // Oran bir dakika saklanır; tablo her 3 saniyede yenilense de aynı ticker yeniden sorulmaz.
            if (this._poolRates.TryGetValue(ticker, out var cached) && DateTime.UtcNow - cached.At < TimeSpan.FromSeconds(60))
            {
                rates[ticker] = cached.Rate;
                continue;
            }

            var rate = await this._api.GetPoolProfitPerHsDayAsync(ticker);
            this._poolRates[ticker] = (rate, DateTime.UtcNow);
            rates[ticker] = rate;
        }

        return rates;
    }

    // Havuz adresinin başındaki ticker'ı alır. ltc-eu.kryptex.network -> ltc.
    private static string TickerOf(string pool)
    {
        var p = (pool ?? "").Trim().ToLowerInvariant();
        var colon = p.LastIndexOf(':');
        if (colon > 0)
        {
            p = p[..colon];
        }
        if (!p.EndsWith(".kryptex.network", StringComparison.Ordinal))
        {
            return "";
        }

        var first = p.Split('.')[0];
        var dash = first.IndexOf('-');
        if (dash > 0)
        {
            first = first[..dash];
        }
        foreach (var ch in first)
        {
            if (ch is < 'a' or > 'z')
            {
                return "";
            }
        }

        return first.Length is < 2 or > 12 ? "" : first;
    }

    private static string FormatCoin(double amount, string ticker)
    {
        // Kutular Türkçe görünsün diye sabit kültür.
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        var name = ticker.ToUpperInvariant();
        if (amount <= 0 || double.IsNaN(amount) || double.IsInfinity(amount))
        {
            return "0 " + name;
        }

        var text = amount >= 100 ? amount.ToString("0", culture)
            : amount >= 1 ? amount.ToString("0.00", culture)
            : amount >= 0.01 ? amount.ToString("0.0000", culture)
            : amount.ToString("0.########", culture);
        return text + " " + name;
    }

    // Girilmiş havuzları, onları kullanan masaları ve tahmini kazancı kart olarak gösterir.
    private void PaintEnteredPools(Dictionary<string, double?> rates)
    {
        var cards = new List<EnteredPoolCard>();
        foreach (var coin in this.Coins)
        {
            var desks = this._rows.Where(r => r.CoinId == coin.Id).ToList();
            var speed = desks.Sum(r => r.HashrateMhs);
            var ticker = TickerOf(coin.Pool);

            var hour = "—";
            var day = "—";
            var note = "Bu havuz Kryptex değil. Saatlik oran yayınlamıyor.";
            if (ticker.Length > 0 && rates.TryGetValue(ticker, out var rate) && rate.HasValue)
            {
                // Oran 1 H/s için günlük coin. Hız MH/s olduğu için 1 000 000 ile çarpılır,
                // saatlik tahmin için gün 24'e bölünür.
                var perMhs = speed * 1_000_000 * rate.Value;
                hour = FormatCoin(perMhs / 24.0, ticker);
                day = FormatCoin(perMhs, ticker);
                note = speed > 0
                    ? "Kryptex havuzunun yayınladığı orana göre, masaların şu anki toplam hızı."
                    : "Masalar şu an kazmıyor. Hız başlayınca bu kutular coin tahminini yazar.";
            }
            else if (ticker.Length > 0)
            {
                note = "Havuz oranı şu an alınamadı.";
            }

            var pool = coin.Pool;
            var port = "—";
            var cut = coin.Pool.LastIndexOf(':');
            if (cut > 0 && cut < coin.Pool.Length - 1)
            {
                pool = coin.Pool[..cut];
                port = coin.Pool[(cut + 1)..];
            }

            cards.Add(new EnteredPoolCard
            {
                CoinId = coin.Id,
                Coin = coin.Name,
                Algorithm = string.IsNullOrWhiteSpace(coin.Algorithm) ? "—" : coin.Algorithm,
                Pool = coin.Pool,
                Host = pool,
                Port = port,
                Wallet = coin.Wallet,
                DeskCount = desks.Count + " masa",
                Speed = MiningPcRow.FormatSpeed(speed),
                HourText = hour,
                DayText = day,
                EarnNote = note,
                DeskEmpty = desks.Count == 0 ? "Bu havuzu kullanan masa yok. Canlı sekmesinden coin seçilir." : "",
                Desks = desks.Select(r => new EnteredPoolDesk
                {
                    Name = r.Name,
                    Gpu = r.CardText,
                    Hash = r.HashText,
                    Note = string.IsNullOrWhiteSpace(r.Note) ? "—" : r.Note,
                    Link = r.LinkText,
                    Online = r.LinkText == "Açık",
                }).ToList(),
            });
        }

        this.PoolList.ItemsSource = cards;
        this.PoolEmpty.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public sealed class EnteredPoolCard
    {
        // Silme düğmesi doğru havuzu bulsun diye id taşınıyor.
        public long CoinId { get; init; }

        public string Coin { get; init; } = "";

        public string Algorithm { get; init; } = "";

        public string Pool { get; init; } = "";

        public string Host { get; init; } = "";

        public string Port { get; init; } = "";

        public string Wallet { get; init; } = "";

        public string DeskCount { get; init; } = "";

        public string Speed { get; init; } = "";

        public string HourText { get; init; } = "—";

        public string DayText { get; init; } = "—";

        public string EarnNote { get; init; } = "";

        public string DeskEmpty { get; init; } = "";

        public List<EnteredPoolDesk> Desks { get; init; } = new();
    }

    public sealed class EnteredPoolDesk
    {
        public string Name { get; init; } = "";

        public string Gpu { get; init; } = "";

        public string Hash { get; init; } = "";

        public string Note { get; init; } = "";

        public string Link { get; init; } = "";

        public bool Online { get; init; }
    }

    private async void Row_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string state)
        {
            return;
        }

        if (button.DataContext is not MiningPcRow row)
        {
            return;
        }

        await this.AssignAsync(new MiningAssignRequest { ComputerIds = new() { row.ComputerId }, State = state });
    }

    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu == null)
        {
            return;
        }

        var menu = button.ContextMenu;
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        this.Dispatcher.BeginInvoke(() => menu.IsOpen = true);
    }

    private async void Bulk_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag)
        {
            return;
        }

        var run = tag.EndsWith("run", StringComparison.Ordinal);
        var ids = tag.StartsWith("all", StringComparison.Ordinal)
            ? this._rows.Select(r => r.ComputerId).ToList()
            : this._rows.Where(r => r.Picked).Select(r => r.ComputerId).ToList();

        await this.AssignAsync(new MiningAssignRequest { ComputerIds = ids, State = run ? "run" : "stop" });
    }

    private void PickAll_Click(object sender, RoutedEventArgs e)
    {
        var picked = this._rows.Count > 0 && this._rows.All(r => r.Picked);
        foreach (var row in this._rows)
        {
            row.Picked = !picked;
        }

        this.SyncPickAllText();
    }

    private void SyncPickAllText()
    {
        var picked = this._rows.Count > 0 && this._rows.All(r => r.Picked);
        if (this.MineMenuButton.ContextMenu?.Items.Count > 0 && this.MineMenuButton.ContextMenu.Items[0] is MenuItem item)
        {
            item.Header = picked ? "Seçimi kaldır" : "Tümünü seç";
        }
    }

    private async void MonitorOff_Click(object sender, RoutedEventArgs e)
    {
        if (this._api == null || sender is not FrameworkElement fe || fe.Tag is not string tag)
        {
            return;
        }

        var on = tag.EndsWith("on", StringComparison.Ordinal);
        var ids = (tag.StartsWith("all", StringComparison.Ordinal)
            ? this._rows.Select(r => r.ComputerId)
            : this._rows.Where(r => r.Picked).Select(r => r.ComputerId)).ToList();
        if (ids.Count == 0)
        {
            this.MiningError.Text = "Masa seçilmedi.";
            return;
        }

        this.MiningError.Text = "";
        var error = on
            ? await this._api.MonitorOnAsync(ids)
            : await this._api.MonitorOffAsync(ids);
        this.MiningError.Text = error ?? (on
            ? ids.Count + " masanın monitörü açılıyor."
            : ids.Count + " masanın monitörü kapatılıyor.");
    }

    private async void Coin_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (this._filling)
        {
            return;
        }

        if (sender is not ComboBox box || box.DataContext is not MiningPcRow row)
        {
            return;
        }

        if (box.SelectedValue is not long coinId || coinId <= 0 || coinId == row.PostedCoinId)
        {
            return;
        }

        row.PostedCoinId = coinId;
        await this.AssignAsync(new MiningAssignRequest { ComputerIds = new() { row.ComputerId }, CoinId = coinId });
    }

    private void LiveGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Yenileme sırasında seçimin boşalması detayı kapatmasın.
        if (this._reloading && this.LiveGrid.SelectedItem == null)
        {
            return;
        }

        this._detail = this.LiveGrid.SelectedItem as MiningPcRow;
        var was = this._filling;
        this._filling = true;
        if (this._detail == null)
        {
            this.DetailName.Text = "";
            this.DetailGpu.Text = "";
            this.ExtraBox.Text = "";
            this.OcList.ItemsSource = null;
            this.OcStatus.Text = "Liste için Kontrol et. Hazır kayıt varsa dışarıya sorulmaz.";
            this._ocForId = 0;
            this._ocCoinId = 0;
            this._ocLoadingId = 0;
            this._ocLoadingCoin = 0;
            this._ocMarked = -2;
            this.ShowDetail(false);
            this._filling = was;
            return;
        }

        this.ShowDetail(true);
        this.DetailName.Text = this._detail.Name;
        this.DetailGpu.Text = this._detail.CardText + " · " + this._detail.Coin;
        this.ApplyMinerFilter(this._detail);
        FanSlider.Value = this._detail.FanPercent;
        FanSlider.Visibility = this._detail.FanText == "Otomatik" ? Visibility.Collapsed : Visibility.Visible;
        PowerSlider.Value = this._detail.PowerWatts;
        CoreSlider.Value = this._detail.CoreMhz;
        MemSlider.Value = this._detail.MemMhz;
        if (!ExtraBox.IsKeyboardFocusWithin)
        {
            ExtraBox.Text = this._detail.ExtraArgs;
        }

        this._filling = was;

        // Aynı masa ve aynı coin seçiliyse liste yeniden istenmez, yalnız seçili ayar işaretlenir.
        if (this._ocForId == this._detail.ComputerId && this._ocCoinId == this._detail.CoinId)
        {
            if (this._detail.OcIndex != this._ocMarked)
            {
                this.MarkOcChosen(this._detail.OcIndex);
            }

            return;
        }

        this._ocForId = 0;
        this._ocCoinId = 0;
        this._ocMarked = -2;
        this.OcList.ItemsSource = null;
        this.OcStatus.Text = "Liste için Kontrol et. Hazır kayıt varsa dışarıya sorulmaz.";
    }

    private void LiveGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        if (source == null)
        {
            return;
        }

        // Başlık sıralatır. Satırın dolu yerine basınca seçim kapanmasın.
        if (FindParent<DataGridColumnHeader>(source) != null)
        {
            return;
        }

        if (FindParent<DataGridRow>(source) != null)
        {
            return;
        }

        // Boş yere basınca açık seçimi temizle.
        this.LiveGrid.SelectedItem = null;
    }

    private void ShowDetail(bool open)
    {
        this.DetailPane.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        this.DetailColumn.Width = open ? new GridLength(420) : new GridLength(0);
        this.ListHost.Margin = open ? new Thickness(0, 0, 12, 0) : new Thickness(0);
        // Detay kolonu açılıp kapanınca kolonlar yeniden sığdırılır.
        this._fitForWidth = -1;
        this.ScheduleFitLiveColumns();
    }

    private async void Miner_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (this._filling || this._detail == null)
        {
            return;
        }

        if (this.MinerList.SelectedValue is not string id || id == this._detail.MinerId)
        {
            return;
        }

        this._detail.MinerId = id;
        this.PaintMinerHint(id);
        var req = new MiningAssignRequest { ComputerIds = new() { this._detail.ComputerId }, MinerId = id };
        if (this._detail.OcIndex >= 0)
        {
            req.OcIndex = this._detail.OcIndex;
        }

        await this.AssignAsync(req);
    }

    private async void MouseHold_Done(object sender, RoutedEventArgs e)
    {
        if (this._filling || this._api == null)
        {
            return;
        }

        if (!int.TryParse((this.MouseHoldBox.Text ?? "").Trim(), out var seconds))
        {
            this.MiningError.Text = "Dokunma süresi sayı olmalı";
            return;
        }

        var error = await this._api.SetMouseHoldAsync(seconds);
        this.MiningError.Text = error ?? ("Dokunma süresi " + seconds + " saniye. Bu süre dolunca kazım durur.");
        if (error == null)
        {
            await this.ReloadAsync();
        }
    }

    private async void Recheck_Done(object sender, RoutedEventArgs e)
    {
        if (this._filling || this._api == null)
        {
            return;
        }

        if (!int.TryParse((this.RecheckBox.Text ?? "").Trim(), out var seconds))
        {
            this.MiningError.Text = "Devreye süresi sayı olmalı";
            return;
        }

        var error = await this._api.SetRecheckAsync(seconds);
        this.MiningError.Text = error ?? ("Devreye süresi " + seconds + " saniye. Kazım durunca bu kadar bekler.");
        if (error == null)
        {
            await this.ReloadAsync();
        }
    }

    private async void OcCheck_Click(object sender, RoutedEventArgs e)
    {
        if (this._filling || this._detail == null)
        {
            return;
        }

        await this.LoadOcAsync(this._detail.ComputerId, this._detail.CoinId);
    }

    private async void OcReset_Click(object sender, RoutedEventArgs e)
    {
        if (this._filling || this._detail == null)
        {
            return;
        }

        // Ekran sunucuyu beklemeden sıfırlanır; asıl sıfırlamayı sunucu yapar.
        this._detail.OcIndex = -1;
        this.MarkOcChosen(-1);
        await this.AssignAsync(new MiningAssignRequest { ComputerIds = new() { this._detail.ComputerId }, ResetOc = true });
    }

    private async Task LoadOcAsync(long computerId, long coinId)
    {
        if (this._api == null || (this._ocLoadingId == computerId && this._ocLoadingCoin == coinId))
        {
            return;
        }

        // Liste geç gelirse başka masa açıkken cevap diğerine boyamasın diye.
        var gen = ++this._ocGen;
        this._ocLoadingId = computerId;
        this._ocLoadingCoin = coinId;
        this.OcStatus.Text = "OC listesi alınıyor.";
        this.OcList.ItemsSource = null;
        var result = await this._api.GetMiningOcAsync(computerId);
        if (this._ocLoadingId == computerId && this._ocLoadingCoin == coinId)
        {
            this._ocLoadingId = 0;
            this._ocLoadingCoin = 0;
        }

        if (gen != this._ocGen || this._detail?.ComputerId != computerId || this._detail.CoinId != coinId)
        {
            return;
        }

        if (result == null)
        {
            this.OcStatus.Text = "OC listesi alınamadı.";
            return;
        }

        this._ocForId = computerId;
        this._ocCoinId = coinId;
        this.OcStatus.Text = result.Message;
        this.MarkOcChosen(this._detail.OcIndex, result.Profiles);
        this.OcList.ItemsSource = result.Profiles;
    }

    private void MarkOcChosen(int index, List<MiningOcProfileDto>? profiles = null)
    {
        profiles ??= this.OcList.ItemsSource as List<MiningOcProfileDto>;
        if (profiles == null)
        {
            return;
        }

        this._ocMarked = index;
        foreach (var p in profiles)
        {
            p.Chosen = p.Index == index;
            p.ButtonText = p.Chosen ? "Seçili" : "Bu ayarı yaz";
        }

        this.OcList.ItemsSource = null;
        this.OcList.ItemsSource = profiles;
    }

    private async void OcPick_Click(object sender, RoutedEventArgs e)
    {
        if (this._filling || this._detail == null || this._api == null)
        {
            return;
        }

        if (sender is not Button button || button.DataContext is not MiningOcProfileDto p)
        {
            return;
        }

        this._detail.OcIndex = p.Index;
        this.MarkOcChosen(p.Index);
        await this.AssignAsync(new MiningAssignRequest { ComputerIds = new() { this._detail.ComputerId }, OcIndex = p.Index });
    }

    private void ApplyMinerFilter(MiningPcRow row)
    {
        var coin = this.Coins.FirstOrDefault(c => c.Id == row.CoinId);
        var algo = coin?.Algorithm;
        var pool = coin?.Pool;
        var valid = MiningProgramFit.Programs(algo, pool).Where(p => p.Fits(row.Gpu)).ToList();

        this.MinerList.ItemsSource = valid;
        this.MinerList.SelectedValue = valid.FirstOrDefault(p => p.Id == row.MinerId)?.Id ?? valid.FirstOrDefault()?.Id;
        this.MinerFitText.Text = MiningProgramFit.Caption(algo, row.Gpu, pool);
        this.PaintMinerHint(this.MinerList.SelectedValue as string);
    }

    private void PaintCoinFit(string? algorithm)
    {
        if (string.IsNullOrWhiteSpace(algorithm))
        {
            this.CoinFitText.Text = "İsim ve algoritma yazın ya da hazır coin seçin.";
        }
        else
        {
            this.CoinFitText.Text = MiningProgramFit.Caption(algorithm, null, this.CoinPool.Text);
        }
    }

    private void PaintMinerHint(string? minerId)
    {
        this.DetailHint.Text = minerId switch
        {
            "srbminer" => "Algoritma, havuz ve cüzdan SRBMiner yazımına çevrilir. Fan, güç ve çekirdek SRBMiner komutunda NVIDIA karta yazılır.",
            "forge" => "Algoritma, havuz, cüzdan, fan, güç ve çekirdek ForgeMiner komutuna yazılır.",
            "bzminer" => "Havuz, cüzdan, fan, güç ve çekirdek BzMiner komutuna yazılır. Pearl için algoritma kodu pearl olur. Kazım durunca kart ayarı geri alınır.",
            "peakminer" => "NVIDIA. Havuz ve cüzdan PeakMiner yazımına çevrilir. Güç ve çekirdek yazılır. Fan bayrağı yok. Pearl, RTX 20 ve daha yeni kartlar için.",
            "rgminer" => "NVIDIA. Cüzdan ve masa adı ayrı yazılır. Çekirdek ofseti ilk karta yazılır. Fan ve güç bayrağı yok.",
            "fl4sh" => "NVIDIA. Cüzdan ve masa adı nokta ile yazılır. Fan, güç ve çekirdek yazılır. Pearl için RTX 30, 40 ve 50. GTX 1660 bu listede yok.",
            "onezero" => "NVIDIA. Havuz, cüzdan ve masa adı ayrı yazılır. Fan, güç ve çekirdek ofseti yazılır. Pearl tabloda yalnız NVIDIA.",
            "wildrig" => "AMD ve NVIDIA. Cüzdan ve masa adı ayrı gider. pool.pearlhash.xyz adresinde yalnız bu program kazır.",
            _ => "Havuz, cüzdan, fan, güç ve çekirdek KRig komutuna yazılır. AMD ve NVIDIA kartta geçerlidir. Kazım durunca kart eski ayarına döner.",
        };
    }

    private async void FanMode_Click(object sender, RoutedEventArgs e)
    {
        if (this._detail == null || sender is not Button button || button.Tag is not string mode)
        {
            return;
        }

        this.FanSlider.Visibility = mode == "manual" ? Visibility.Visible : Visibility.Collapsed;
        await this.AssignAsync(new MiningAssignRequest { ComputerIds = new() { this._detail.ComputerId }, FanMode = mode, FanPercent = (int)this.FanSlider.Value });
    }

    private async void FanSlider_Done(object sender, RoutedEventArgs e)
    {
        if (this._filling || this._detail == null)
        {
            return;
        }

        await this.AssignAsync(new MiningAssignRequest { ComputerIds = new() { this._detail.ComputerId }, FanMode = "manual", FanPercent = (int)this.FanSlider.Value });
    }

    private async void PowerSlider_Done(object sender, RoutedEventArgs e)
    {
        if (this._filling || this._detail == null)
        {
            return;
        }

        await this.AssignAsync(new MiningAssignRequest { ComputerIds = new() { this._detail.ComputerId }, PowerWatts = (int)this.PowerSlider.Value });
    }

    private void CoreSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (this.CoreValue == null)
        {
            return;
        }

        var mhz = Snap5(e.NewValue);
        this.CoreValue.Text = FormatMhzOffset(mhz);
    }

    // Kaydırma bırakılınca MHz sunucuya gider.
    private async void CoreSlider_Done(object sender, RoutedEventArgs e)
    {
        if (this._filling || this._detail == null)
        {
            return;
        }

        var mhz = Snap5(this.CoreSlider.Value);
        // Değer 5'in katına yapıştırılır.
        if (Math.Abs(this.CoreSlider.Value - mhz) > 0.1)
        {
            this.CoreSlider.Value = mhz;
        }

        if (this._detail.CoreMhz == mhz)
        {
            return;
        }

        this._detail.CoreMhz = mhz;
        await this.AssignAsync(new MiningAssignRequest { ComputerIds = new() { this._detail.ComputerId }, CoreMhz = mhz });
    }

    private static int Snap5(double value) => (int)Math.Round(value / 5.0) * 5;

    private static string FormatMhzOffset(int mhz) => mhz == 0 ? "0" : mhz > 0 ? "+" + mhz + " MHz" : mhz + " MHz";

    private void MemSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (this.MemValue == null)
        {
            return;
        }

        this.MemValue.Text = FormatMhzOffset(Snap10(e.NewValue));
    }

    private async void MemSlider_Done(object sender, RoutedEventArgs e)
    {
        if (this._filling || this._detail == null)
        {
            return;
        }

        var mhz = Snap10(this.MemSlider.Value);
        if (Math.Abs(this.MemSlider.Value - mhz) > 0.1)
        {
            this.MemSlider.Value = mhz;
        }

        if (this._detail.MemMhz == mhz)
        {
            return;
        }

        this._detail.MemMhz = mhz;
        await this.AssignAsync(new MiningAssignRequest { ComputerIds = new() { this._detail.ComputerId }, MemMhz = mhz });
    }

    private static int Snap10(double value) => (int)Math.Round(value / 10.0) * 10;

    private async void Extra_Done(object sender, RoutedEventArgs e)
    {
        if (this._filling || this._detail == null)
        {
            return;
        }

        // Fan, güç ve çekirdek ayrı alanlardır. Bunlar kutuya elle yazılmaz.
        var text = this.ExtraBox.Text ?? "";
        if (string.Equals(text.Trim(), this._detail.ExtraArgs, StringComparison.Ordinal))
        {
            return;
        }

        if (!MiningExtraArgs.TryClean(text, out var clean, out var error))
        {
            this.MiningError.Text = error ?? "";
            this.ExtraBox.Text = this._detail.ExtraArgs;
            return;
        }

        this.MiningError.Text = "";
        this._detail.ExtraArgs = clean;
        this.ExtraBox.Text = clean;
        await this.AssignAsync(new MiningAssignRequest { ComputerIds = new() { this._detail.ComputerId }, ExtraArgs = clean });
    }
}
