using System.Text.Json.Serialization;

namespace MelroZo.WebFilter.Contracts;

public sealed class ComputerDto
{
    public long Id { get; set; }
    public string DisplayName { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string MachineGuid { get; set; } = "";
    public string? IpAddress { get; set; }
    public string? MacAddress { get; set; }
    public string? ExitIp { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public bool Online { get; set; }
    public bool FilterEnabled { get; set; }
    public bool FilterRunning { get; set; }
    public bool FilterHealthy { get; set; }
    public bool PacketEngineEnabled { get; set; }
    public bool ExtensionOnline { get; set; }
    public string? FilterStatus { get; set; }
    public string? Notes { get; set; }
    public string? OsVersion { get; set; }
    public string? AgentVersion { get; set; }
    public string? PendingCommand { get; set; }
    public long? AppliedPolicyVersion { get; set; }
    public long UploadBps { get; set; }
    public long DownloadBps { get; set; }
    public string? CpuName { get; set; }
    public string? Motherboard { get; set; }
    public string? OsInfo { get; set; }
    public string? GpuModel { get; set; }
    public string? GpuMemory { get; set; }
    public string? RamInfo { get; set; }
    public string? DiskInfo { get; set; }
    public string? BootMode { get; set; }
    public string? SecureBoot { get; set; }
    public string? Tpm { get; set; }
    public string? Hvci { get; set; }
    public string? DmaProtection { get; set; }
    public string? Virtualization { get; set; }
    public string? NetworkSpeed { get; set; }
    public long NetworkSpeedMbps { get; set; }
    public int? AgeGroupBlockMin { get; set; }
    public double? CpuTemperature { get; set; }
    public double? GpuTemperature { get; set; }
    public double? GpuMemoryTemperature { get; set; }
    public double? MotherboardTemperature { get; set; }
    public DateTime? TemperaturesUtc { get; set; }
    public string? CpuTemperatureSource { get; set; }
    public string? GpuTemperatureSource { get; set; }

    [JsonIgnore]
    public bool IsSelected { get; set; }

    /// <summary>CPU, GPU ve GPU belleğinden en sıcak olanı.</summary>
    [JsonIgnore]
    public double? DominantTemperature =>
        new[] { CpuTemperature, GpuTemperature, GpuMemoryTemperature }.Max();

    /// <summary>0 normal, 1 uyarı (60 °C), 2 kritik (80 °C).</summary>
    [JsonIgnore]
    public int TemperatureLevel => DominantTemperature switch
    {
        >= 80 => 2,
        >= 60 => 1,
        _ => 0,
    };

    [JsonIgnore]
    public bool NetworkBelow1Gbit => NetworkSpeedMbps > 0 && NetworkSpeedMbps < 1000;
}

public sealed class UpdateComputerRequest
{
    public string? DisplayName { get; set; }
    public string? Notes { get; set; }
    public bool? FilterEnabled { get; set; }
    public bool? PacketEngineEnabled { get; set; }
    public int? AgeGroupBlockMin { get; set; }
}

public sealed class SettingsDto
{
    public int KeywordThreshold { get; set; }
    public int LogRetentionDays { get; set; }
    public int LimitActivationSeconds { get; set; }
    public int IpLogExportHour { get; set; }
    public int IpLogExportMinute { get; set; }
    public int BlocklistSocialCount { get; set; }
    public long UploadLimitBps { get; set; }
    public long DownloadLimitBps { get; set; }
    public double UploadLimitMbps { get; set; }
    public double DownloadLimitMbps { get; set; }
    public double SpeedLimitMbps { get; set; }
    public bool BlockQuicUdp443 { get; set; }
    public bool EngineEnabled { get; set; }
    public bool PacketEngineEnabled { get; set; }
    public bool AllowPacketEngineUnderHvci { get; set; }
    public bool ContentFilterEnabled { get; set; }
    public bool HttpsContentInspectEnabled { get; set; }
    public bool WindowCloseEnabled { get; set; }
    public bool KeywordBlockDefault { get; set; }
    public bool ShowNotifications { get; set; }
    public bool HardwareAlertsEnabled { get; set; }
    public bool TemperatureMonitoringEnabled { get; set; }
    public bool ClientPasswordSet { get; set; }
    public bool IpLogAutoExport { get; set; }
    public bool BlocklistSocialEnabled { get; set; }
    public bool BlocklistGamblingEnabled { get; set; }
    public bool BrowserFamilyFilterEnabled { get; set; }
    public bool BrowserExtensionEnabled { get; set; }
    public bool BrowserForceSafeSearch { get; set; }
    public bool BrowserForceYoutubeRestrict { get; set; }
    public bool BrowserBlockIncognito { get; set; }
    public bool BrowserSafeBrowsing { get; set; }
    public bool BrowserBlockDoh { get; set; }
    public bool DnsLockEnabled { get; set; }
    public bool Ipv6Disabled { get; set; }
    public bool VpnDpiEnabled { get; set; }
    public string? IpLogExportPath { get; set; }
    public string? BlocklistSocialVersion { get; set; }
    public string? BlocklistSocialUpdatedUtc { get; set; }
    public string? DnsPreset { get; set; }
    public string? DnsPrimary { get; set; }
    public string? DnsSecondary { get; set; }
    public string? OyunMenuApiUrl { get; set; }
    public string? VpnDpiPreset { get; set; }
    public List<string> BlockedExtensions { get; set; } = new();
    public List<VpnAppRuleDto> VpnAppRules { get; set; } = new();
    /// <summary>Yalnız kaydederken: boşsa mevcut istemci şifresi korunur.</summary>
    public string? ClientPassword { get; set; }
}

public sealed class ServerConfigDto
{
    public string ListenIp { get; set; } = "0.0.0.0";
    public int ListenPort { get; set; }
    public bool HasAdminPassword { get; set; }
    public string PublicUrlHint { get; set; } = "";
}

public sealed class UsageSummaryDto
{
    public int Days { get; set; }
    public string PeriodLabel { get; set; } = "";
    public int ComputerCount { get; set; }
    public int OnlineCount { get; set; }
    public long TotalUploadBytes { get; set; }
    public long TotalDownloadBytes { get; set; }
    public long TotalBytes { get; set; }
    public long LiveCafeUploadBps { get; set; }
    public long LiveCafeDownloadBps { get; set; }
    public string TotalUploadText { get; set; } = "";
    public string TotalDownloadText { get; set; } = "";
    public string TotalText { get; set; } = "";
    public string LiveCafeUploadText { get; set; } = "";
    public string LiveCafeDownloadText { get; set; } = "";
    public string? TopUserName { get; set; }
    public string? TopUserTotalText { get; set; }
    public List<UsageComputerDto> Computers { get; set; } = new();
}

public sealed class UsageComputerDto
{
    public long ComputerId { get; set; }
    public string Name { get; set; } = "";
    public string? IpAddress { get; set; }
    public string? MacAddress { get; set; }
    public bool Online { get; set; }
    public long UploadBytes { get; set; }
    public long DownloadBytes { get; set; }
    public long TotalBytes { get; set; }
    public long UploadBps { get; set; }
    public long DownloadBps { get; set; }
    public string UploadText { get; set; } = "";
    public string DownloadText { get; set; } = "";
    public string TotalText { get; set; } = "";
    public string LiveUploadText { get; set; } = "";
    public string LiveDownloadText { get; set; } = "";
    public int Rank { get; set; }
    public double SharePercent { get; set; }
}

public sealed class LicenseStatusDto
{
    public bool Configured { get; set; }
    public bool Active { get; set; }
    public bool IsExpired { get; set; }
    public bool DownloadLimited { get; set; }
    public bool PasswordSet { get; set; }
    public bool UsingOfflineGrace { get; set; }
    public bool OyunMenuReachable { get; set; }
    public string Status { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string UsageText { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public string Username { get; set; } = "";
    public string LicenseSource { get; set; } = "";
    public string OyunMenuApiUrl { get; set; } = "";
    public int RemainingDays { get; set; }
    public string? SubscriptionName { get; set; }
    public string? SubscriptionType { get; set; }
    public string? CafeName { get; set; }
    public string? CafeOwner { get; set; }
    public string? CafeAddress { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? CertificateNo { get; set; }
    public string? LastError { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? LastCheckUtc { get; set; }
}

public sealed class LicenseCredentialsDto
{
    public string? ApiBaseUrl { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
}

public sealed class SiteDto
{
    public long Id { get; set; }
    public string Domain { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

public sealed class KeywordAdminDto
{
    public long Id { get; set; }
    public string Keyword { get; set; } = "";
    public int Weight { get; set; }
    public bool Enabled { get; set; } = true;
}

public sealed class AddSiteRequest
{
    public string Domain { get; set; } = "";
}

public sealed class AddKeywordRequest
{
    public string Keyword { get; set; } = "";
    public int Weight { get; set; }
}

public sealed class UninstallComputerRequest
{
    public string? Password { get; set; }
}

public sealed class UninstallServerRequest
{
    public string? Password { get; set; }
}

public sealed class SetPasswordRequest
{
    public string? CurrentPassword { get; set; }
    public string? NewPassword { get; set; }
}

public sealed class IpLogViewDto
{
    public long Id { get; set; }
    public long ComputerId { get; set; }
    public string? ComputerName { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string TimeLocal { get; set; } = "";
    public string Action { get; set; } = "";
    public string ActionTr { get; set; } = "";
    public string MatchTypeTr { get; set; } = "";
    public string? MacAddress { get; set; }
    public string? LocalIp { get; set; }
    public string? ExitIp { get; set; }
    public string? ExitIpV6 { get; set; }
    public string? Url { get; set; }
    public string? Domain { get; set; }
    public string? RemoteIp { get; set; }
    public int RemotePort { get; set; }
    public string? Protocol { get; set; }
    public string? MatchType { get; set; }
    public string? Reason { get; set; }
}
