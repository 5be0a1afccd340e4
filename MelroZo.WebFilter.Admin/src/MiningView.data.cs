namespace MelroZo.WebFilter.Admin;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelroZo.WebFilter.Contracts;

public partial class MiningView
{
    private void ReadyList_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (this.ReadyList.SelectedItem is not MiningCoinChoice choice)
        {
            return;
        }

        this.NameBox.Text = choice.Name;
        this.AlgoBox.Text = choice.Algorithm;
        this.ApplySuggestedPool(choice);
        this.PaintCoinFit(choice.Algorithm);
    }

    private void PoolChoice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (this.PoolChoice.SelectedItem is not MiningCoinChoice choice)
        {
            return;
        }

        // Algoritma boşsa havuzun algoritması da doldurulur.
        this.CoinPool.Text = choice.Pool;
        this._suggestedPool = choice.Pool;
        if (string.IsNullOrWhiteSpace(this.AlgoBox.Text))
        {
            this.AlgoBox.Text = choice.Algorithm;
        }

        this.PaintCoinFit(this.AlgoBox.Text);
    }

    private void EditCoin_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not MiningCoinDto c)
        {
            return;
        }

        this._editingCoinId = c.Id;
        this.NameBox.Text = c.Name;
        this.AlgoBox.Text = c.Algorithm;
        this.CoinWallet.Text = c.Wallet;
        this.CoinPool.Text = c.Pool;
        this._suggestedPool = c.Pool;
        this.CoinAction.Content = "Kaydet";
        this.CoinCancel.Visibility = Visibility.Visible;
        this.MiningError.Text = c.Name + " düzenleniyor. Kaydet bu satırı günceller.";
    }

    private void CancelEdit_Click(object sender, RoutedEventArgs e)
    {
        this.ClearCoinEdit();
    }

    private void ClearCoinEdit()
    {
        this._editingCoinId = 0;
        this.CoinAction.Content = "Ekle";
        this.CoinCancel.Visibility = Visibility.Collapsed;
    }

    private void AlgoBox_Changed(object sender, TextChangedEventArgs e)
    {
        this.PaintCoinFit(this.AlgoBox.Text);
    }

    private void ApplySuggestedPool(MiningCoinChoice choice)
    {
        // Havuz boşsa ya da önceki öneri duruyorsa doldur; elle yazılmış havuza dokunma.
        if (!string.IsNullOrWhiteSpace(this.CoinPool.Text) && this.CoinPool.Text != this._suggestedPool)
        {
            return;
        }

        this.CoinPool.Text = choice.Pool;
        this._suggestedPool = choice.Pool;
    }

    private async void AddCoin_Click(object sender, RoutedEventArgs e)
    {
        if (this._api == null)
        {
            return;
        }

        var name = (this.NameBox.Text ?? "").Trim();
        var alg = (this.AlgoBox.Text ?? "").Trim();
        if (name.Length < 2 || alg.Length < 2)
        {
            this.MiningError.Text = "İsim ve algoritma kodu yazılmalı";
            return;
        }

        var error = this._editingCoinId > 0
            ? await this._api.UpdateMiningCoinAsync(this._editingCoinId, name, this.CoinWallet.Text, this.CoinPool.Text, alg)
            : await this._api.AddMiningCoinAsync(name, this.CoinWallet.Text, this.CoinPool.Text, alg);
        this.MiningError.Text = error ?? "";
        if (error == null)
        {
            this.NameBox.Text = "";
            this.AlgoBox.Text = "";
            this.CoinWallet.Text = "";
            this.CoinPool.Text = "";
            this.ClearCoinEdit();
            await this.ReloadAsync();
        }
    }

    // Kartın havuz kaydını siler.
    private async void DeletePool_Click(object sender, RoutedEventArgs e)
    {
        if (this._api == null || sender is not Button button || button.DataContext is not EnteredPoolCard card || card.CoinId <= 0)
        {
            return;
        }

        var error = await this._api.DeleteMiningCoinAsync(card.CoinId);
        this.MiningError.Text = error ?? card.Coin + " havuzu silindi.";
        if (error == null)
        {
            if (this._editingCoinId == card.CoinId)
            {
                this.ClearCoinEdit();
            }

            await this.ReloadAsync();
        }
    }

    private async void ClearErrors_Click(object sender, RoutedEventArgs e)
    {
        if (this._api == null)
        {
            return;
        }

        var error = await this._api.ClearMiningErrorsAsync();
        this.MiningError.Text = error ?? "Hatalar temizlendi.";
        if (error == null)
        {
            await this.ReloadAsync();
        }
    }

    private async void DeleteCoin_Click(object sender, RoutedEventArgs e)
    {
        if (this._api == null || sender is not Button button || button.DataContext is not MiningCoinDto coin)
        {
            return;
        }

        var error = await this._api.DeleteMiningCoinAsync(coin.Id);
        this.MiningError.Text = error ?? "";
        if (error == null)
        {
            if (this._editingCoinId == coin.Id)
            {
                this.ClearCoinEdit();
            }

            await this.ReloadAsync();
        }
    }

    private async Task AssignAsync(MiningAssignRequest req)
    {
        if (this._api == null)
        {
            return;
        }

        var (error, note) = await this._api.AssignMiningNoteAsync(req);
        this.MiningError.Text = error ?? note ?? "";
        if (error == null)
        {
            // Hata yoksa tablo yenilenir.
            await this.ReloadAsync();
        }
    }

    public sealed class MiningPcRow : INotifyPropertyChanged
    {
        private bool _picked;

        public long ComputerId { get; set; }

        public string Name { get; set; } = "";

        public string Gpu { get; set; } = "";

        public string CardText { get; set; } = "";

        public long CoinId { get; set; }

        public string Coin { get; set; } = "";

        public long PostedCoinId { get; set; }

        public string Note { get; set; } = "";

        public string HashText { get; set; } = "—";

        public double HashrateMhs { get; set; }

        public string TempText { get; set; } = "—";

        public string VramText { get; set; } = "—";

        // Tablo renkleri için kart markası ve sıcaklık tonları.
        public string Vendor { get; set; } = "";

        public string TempTone { get; set; } = "none";

        public string VramTone { get; set; } = "none";

        public string TodayText { get; set; } = "";

        public string TotalText { get; set; } = "";

        public int TodayStops { get; set; }

        public int TotalStops { get; set; }

        public string FanText { get; set; } = "Otomatik";

        public string PowerText { get; set; } = "—";

        // Kartın anlık çektiği güç.
        public string DrawText { get; set; } = "—";

        public int FanPercent { get; set; }

        public int PowerWatts { get; set; }

        public int CoreMhz { get; set; }

        public int MemMhz { get; set; }

        public string MinerId { get; set; } = "srbminer";

        public string ExtraArgs { get; set; } = "";

        public int OcIndex { get; set; } = -1;

        public bool Online { get; set; }

        public string LinkText { get; set; } = "Kapalı";

        public string NoteKind { get; set; } = "other";

        // Masanın programına uyan coinler; masanın kendi coini her zaman listede kalır.
        public ObservableCollection<MiningCoinDto> FitCoins { get; } = new();

        public ObservableCollection<MiningCoinDto>? Coins { get; set; }

        public void FillFit(IEnumerable<MiningCoinDto> all)
        {
            this.FitCoins.Clear();
            foreach (var c in all)
            {
                if (c.Id == this.CoinId || MiningProgramFit.Allows(c.Algorithm, this.MinerId))
                {
                    this.FitCoins.Add(c);
                }
            }
        }

        public bool Picked
        {
            get => this._picked;
            set
            {
                this._picked = value;
                this.OnPropertyChanged();
            }
        }

        private static string VendorOf(string gpu)
        {
            // Kart adından marka çıkarılır.
            var g = gpu ?? "";
            if (g.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || g.Contains("GeForce", StringComparison.OrdinalIgnoreCase) || g.Contains("GTX", StringComparison.OrdinalIgnoreCase) || g.Contains("RTX", StringComparison.OrdinalIgnoreCase))
            {
                return "nvidia";
            }

            if (g.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || g.Contains("AMD", StringComparison.OrdinalIgnoreCase))
            {
                return "amd";
            }

            return "";
        }

        private static string Heat(double? value)
        {
            if (value == null)
            {
                return "none";
            }

            // 80 ve üstü sıcak, 65 ve üstü ılık.
            return value.Value >= 80 ? "hot" : value.Value >= 65 ? "warm" : "ok";
        }

        public static string FormatSpeed(double mhs)
        {
            // Hız MH/s gelir, uygun birimle yazılır.
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            if (mhs <= 0)
            {
                return "—";
            }

            if (mhs >= 1_000_000)
            {
                return (mhs / 1_000_000).ToString("0.00", tr) + " TH/s";
            }

            if (mhs >= 1000)
            {
                return (mhs / 1000).ToString("0.00", tr) + " GH/s";
            }

            if (mhs >= 0.05)
            {
                return mhs.ToString("0.00", tr) + " MH/s";
            }

            if (mhs >= 0.00005)
            {
                return (mhs * 1000).ToString("0.00", tr) + " kH/s";
            }

            return (mhs * 1_000_000).ToString("0.0", tr) + " H/s";
        }

        public static string CardLabel(string? gpu, string? memory)
        {
            // Uzun kart adından sürücü ve marka sözcükleri atılır, model ile bellek kalır.
            var g = gpu ?? "";
            var at = g.IndexOf(" (Sürücü", StringComparison.OrdinalIgnoreCase);
            if (at < 0)
            {
                at = g.IndexOf(" (Driver", StringComparison.OrdinalIgnoreCase);
            }

            if (at > 0)
            {
                g = g[..at];
            }

            g = g.Replace("(R)", " ", StringComparison.OrdinalIgnoreCase).Replace("(TM)", " ", StringComparison.OrdinalIgnoreCase).Replace("®", " ");

            var words = new List<string>();
            foreach (var raw in g.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var w = raw.Trim(',', '(', ')');
                if (w.Length == 0 || DropGpuWord(w))
                {
                    continue;
                }

                words.Add(w);
            }

            var name = words.Count == 0 ? "—" : string.Join(" ", words);
            var memoryText = CleanMemory(memory);
            return memoryText.Length == 0 ? name : name + " " + memoryText;
        }

        private static bool DropGpuWord(string word)
        {
            return word.ToUpperInvariant() switch
            {
                "NVIDIA" or "RADEON" or "AMD" or "ATI" or "RTX" or "GTX" or "GPU" or "INTEL" or "GEFORCE"
                    or "ADAPTER" or "GRAPHICS" or "RX" => true,
                _ => false,
            };
        }

        private static string CleanMemory(string? memory)
        {
            var m = (memory ?? "").Trim();
            if (m.Length == 0 || m.Contains("Bilinmiyor", StringComparison.OrdinalIgnoreCase) || m == "0 GB" || m == "0GB")
            {
                return "";
            }

            return m;
        }

        public static MiningPcRow From(MiningPcDto pc)
        {
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            return new MiningPcRow
            {
                ComputerId = pc.ComputerId,
                Name = pc.Name,
                Gpu = string.IsNullOrWhiteSpace(pc.Gpu) ? "—" : pc.Gpu,
                CardText = CardLabel(pc.Gpu, pc.GpuMemory),
                CoinId = pc.CoinId,
                PostedCoinId = pc.CoinId,
                Coin = string.IsNullOrWhiteSpace(pc.Coin) ? "—" : pc.Coin,
                Note = pc.Note,
                HashText = FormatSpeed(pc.Running ? pc.HashrateMhs : 0),
                HashrateMhs = pc.Running ? pc.HashrateMhs : 0,
                TempText = pc.GpuTemp == null ? "—" : pc.GpuTemp.Value.ToString("0", tr) + "°",
                VramText = pc.VramTemp == null ? "—" : pc.VramTemp.Value.ToString("0", tr) + "°",
                FanText = pc.FanMode == "manual" ? pc.FanPercent + "%" : "Otomatik",
                PowerText = pc.PowerWatts > 0 ? pc.PowerWatts + " W" : "—",
                DrawText = pc.Online && pc.GpuPowerWatts != null ? pc.GpuPowerWatts.Value.ToString("0", tr) + " W" : "—",
                FanPercent = pc.FanPercent,
                PowerWatts = pc.PowerWatts,
                CoreMhz = pc.CoreMhz,
                MemMhz = pc.MemMhz,
                MinerId = string.IsNullOrWhiteSpace(pc.MinerId) ? "srbminer" : pc.MinerId,
                ExtraArgs = pc.ExtraArgs ?? "",
                OcIndex = pc.OcIndex,
                LinkText = pc.Online ? "Açık" : "Kapalı",
                Online = pc.Online,
                NoteKind = MiningView.Kind(pc.Note),
                Vendor = VendorOf(pc.Gpu),
                TempTone = Heat(pc.GpuTemp),
                VramTone = Heat(pc.VramTemp),
                TodayText = pc.TodayHours.ToString("0.0", tr) + " saat",
                TotalText = pc.TotalHours.ToString("0.0", tr) + " saat",
                TodayStops = pc.TodayStops,
                TotalStops = pc.TotalStops,
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
