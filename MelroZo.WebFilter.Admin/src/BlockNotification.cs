/*
 * Defines the data behind one blocked-access notification and a WPF converter that picks a brush
 * from an integer level. The item turns its raw fields into the text the UI shows: a one-line
 * summary, a category label and a time. The label is taken from the Reason prefix first and from
 * MatchType only when no prefix matches. CanAllow decides whether the block can be turned into an
 * allow rule.
 */
using System;
using System.Windows;
using System.Windows.Media;
namespace MelroZo.WebFilter.Admin;

public sealed class BlockNotificationItem
{
    public long LogId { get; init; }
    public string ComputerName { get; init; } = "";
    public string Target { get; init; } = "";
    /// <summary>
    /// May be null, for example for hardware or mining events; CanAllow checks it before use.
    /// </summary>
    public string Domain { get; init; }
    public string MatchType { get; set; } = "";
    public string Reason { get; set; }
    public DateTime TimeLocal { get; set; }
    public bool IsHardware { get; init; }
    public bool IsMining { get; init; }

    /// <summary>Takeover ekranından geçmiş kaydı açıldığında detay metni (örn.: "Tor Browser" spesifik donanım adı).</summary>
    public string DetailOverride { get; init; }

    // Hardware ve mining engelleri Allow'layamayız - ikisi de tarayıcı/process tabanlı, DNS domain'i yok
    public bool CanAllow => !IsHardware && !IsMining
                            && !string.IsNullOrWhiteSpace(Domain)
                            && Domain.Contains('.')
                            && Domain.Length >= 3;

    /// <summary>
    /// Hardware and mining targets are shown without the "engellendi" suffix, so a site gives "PC1
    /// | example.com engellendi".
    /// </summary>
    public string DisplayText => IsHardware || IsMining
        ? $"{ComputerName} | {Target}"
        : $"{ComputerName} | {Target} engellendi";

    public string DetailText
    {
        get
        {
            // A non-blank override wins over every Reason and MatchType rule below.
            if (!string.IsNullOrWhiteSpace(DetailOverride))
                return DetailOverride;

            // A null Reason becomes empty, so no prefix matches and control falls through to
            // MatchType.
            var r = Reason ?? "";

            // Prefix checks ignore case, so a Reason of "PACK:ads" still gets the list label.
            if (r.StartsWith("pack:", StringComparison.OrdinalIgnoreCase))
                return "Hazır engel listesi (site)";
            if (r.StartsWith("blocklist:", StringComparison.OrdinalIgnoreCase)
                || r.StartsWith("site:", StringComparison.OrdinalIgnoreCase)
                || r.StartsWith("keyword-host:", StringComparison.OrdinalIgnoreCase)
                || r.StartsWith("dns:", StringComparison.OrdinalIgnoreCase)
                || r.StartsWith("sni:", StringComparison.OrdinalIgnoreCase)
                || r.StartsWith("http:", StringComparison.OrdinalIgnoreCase))
                return "Yasaklı site";
            if (r.StartsWith("http-keyword:", StringComparison.OrdinalIgnoreCase)
                || r.StartsWith("title-keyword:", StringComparison.OrdinalIgnoreCase)
                || r.StartsWith("keyword:", StringComparison.OrdinalIgnoreCase))
                return "Yasaklı kelime";

            // Fallback: Reason formatı degiştiğinde MatchType'tan yine doğru sınıflandırmaya dön
            var mt = MatchType?.Trim() ?? "";
            // Match types are trimmed and compared whole, ignoring case, except the "block"
            // substring test below.
            if (mt.Equals("keyword", StringComparison.OrdinalIgnoreCase)) return "Yasaklı kelime";
            if (mt.Equals("pack", StringComparison.OrdinalIgnoreCase)) return "Hazır engel listesi (site)";
            if (mt.Equals("quic", StringComparison.OrdinalIgnoreCase)) return "QUIC / HTTP3 engeli";
            if (mt.Equals("ip", StringComparison.OrdinalIgnoreCase)) return "Yasaklı IP";
            // The substring test catches any match type that contains "block", so "DnsBlock" maps
            // to the site label.
            if (mt.Equals("site", StringComparison.OrdinalIgnoreCase) || mt.Contains("block", StringComparison.OrdinalIgnoreCase)) return "Yasaklı site";
            // A null or blank MatchType gets the generic access label.
            if (string.IsNullOrWhiteSpace(mt)) return "Yasaklı erişim";
            // Any other unknown match type falls back to the site label.
            return "Yasaklı site";
        }
    }

    /// <summary>
    /// 24-hour clock with no date, so 2:05:09 PM shows as 14:05:09.
    /// </summary>
    public string TimeText => TimeLocal.ToString("HH:mm:ss");
}

public sealed class TempLevelBrushConverter : System.Windows.Data.IValueConverter
{
    public System.Windows.Media.Brush MissingBrush { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6B, 0x7A, 0x88));
    public System.Windows.Media.Brush NormalBrush { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2F, 0x8F, 0x5B));
    public System.Windows.Media.Brush WarnBrush { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC9, 0x8A, 0x20));
    public System.Windows.Media.Brush CritBrush { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB3, 0x3A, 0x2B));

    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A null, a string or a boxed long is not an int, so it becomes -1. Like any int other
        // than 0, 1 or 2, it gets MissingBrush.
        int lvl = value is int i ? i : -1;
        return lvl switch
        {
            2 => CritBrush,
            1 => WarnBrush,
            0 => NormalBrush,
            _ => MissingBrush,
        };
    }

    /// <summary>
    /// One-way only: returning UnsetValue means the binding writes nothing back to the source.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => DependencyProperty.UnsetValue;
}
