namespace MelroZo.WebFilter.Core.Data;

/// <summary>settings tablosundaki anahtarlar (keyword_threshold … show_notifications).</summary>
public sealed class AppSettings
{
    public int KeywordThreshold { get; set; }
    public long UploadLimitBps { get; set; }
    public long DownloadLimitBps { get; set; }
    public int LimitActivationSeconds { get; set; }
    public int LogRetentionDays { get; set; }
    public bool BlockQuicUdp443 { get; set; }
    public bool EngineEnabled { get; set; }
    public bool ContentFilterEnabled { get; set; }
    public bool KeywordBlockDefault { get; set; }
    public bool ShowNotifications { get; set; }
}

/// <summary>allowed_sites / blocked_sites satırı.</summary>
public sealed class SiteRule
{
    public long Id { get; set; }
    public string Domain { get; set; } = "";
    public bool Enabled { get; set; }
}

/// <summary>blocked_keywords satırı.</summary>
public sealed class KeywordRule
{
    public long Id { get; set; }
    public string Keyword { get; set; } = "";
    public int Weight { get; set; }
    public bool Enabled { get; set; }
}

/// <summary>iplog satırı (bağlantı / engel / izin kaydı).</summary>
public sealed class IpLogEntry
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string LocalIp { get; set; } = "";
    public int LocalPort { get; set; }
    public string RemoteIp { get; set; } = "";
    public int RemotePort { get; set; }
    public string Protocol { get; set; } = "";
    public int ProcessId { get; set; }
    public string? ProcessName { get; set; }
    public long BytesUp { get; set; }
    public long BytesDown { get; set; }
    public string Action { get; set; } = "";
    public string? Reason { get; set; }
    public string? Domain { get; set; }
    public string? Url { get; set; }
    public string? MatchType { get; set; }
    public string? MacAddress { get; set; }
    public string? ExitIp { get; set; }
    public bool Uploaded { get; set; }
}
