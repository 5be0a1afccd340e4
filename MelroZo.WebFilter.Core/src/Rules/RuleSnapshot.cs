namespace MelroZo.WebFilter.Core.Rules;

/// <summary>Bir anda geçerli kurallar (değişmez; yenisi <see cref="RuleEngine.Replace"/> ile gelir).</summary>
public sealed class RuleSnapshot
{
    public IReadOnlyList<string> AllowedDomains { get; init; } = [];
    public IReadOnlyList<string> BlockedDomains { get; init; } = [];
    public IReadOnlyList<(string Keyword, int Weight)> Keywords { get; init; } = [];
    public IReadOnlySet<string> BlockedIps { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public AppSettingsSnapshot Settings { get; init; } = new();
}

/// <summary>Motorun okuduğu ayarlar; varsayılanlar FilterDatabase ayar varsayılanlarıyla aynı.</summary>
public sealed class AppSettingsSnapshot
{
    public int KeywordThreshold { get; init; } = 1;
    public long UploadLimitBps { get; init; }
    public long DownloadLimitBps { get; init; }
    public int LimitActivationSeconds { get; init; } = 20;
    public bool BlockQuicUdp443 { get; init; } = true;
    public bool EngineEnabled { get; init; } = true;
    public bool ContentFilterEnabled { get; init; } = true;
    public bool ShowNotifications { get; init; } = true;
}
