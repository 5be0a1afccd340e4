namespace MelroZo.WebFilter.Contracts;

public sealed class RegisterRequest
{
    public string? MachineGuid { get; set; }
    public string? Hostname { get; set; }
    public string? DisplayName { get; set; }
    public string? IpAddress { get; set; }
    public string? MacAddress { get; set; }
    public string? ExitIp { get; set; }
    public string? OsVersion { get; set; }
    public string? AgentVersion { get; set; }
}

public sealed class RegisterResponse
{
    public long ComputerId { get; set; }
    public string AgentToken { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

/// <summary>İstemcinin gönderdiği donanım envanteri.</summary>
public sealed class HardwareInfoDto
{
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
}

public sealed class HeartbeatRequest
{
    public long ComputerId { get; set; }
    public string AgentToken { get; set; } = "";
    public long SessionUploadBytes { get; set; }
    public long SessionDownloadBytes { get; set; }
    public long UploadBps { get; set; }
    public long DownloadBps { get; set; }
    public bool FilterRunning { get; set; }
    public bool FilterHealthy { get; set; }
    public string? FilterStatus { get; set; }
    public string? IpAddress { get; set; }
    public string? MacAddress { get; set; }
    public string? ExitIp { get; set; }
    public string? ExitIpV6 { get; set; }
    public string? AgentVersion { get; set; }
    public long? AppliedPolicyVersion { get; set; }
    public TemperatureSnapshotDto? Temperatures { get; set; }
    public HardwareInfoDto? Hardware { get; set; }
}

public sealed class HeartbeatResponse
{
    public bool Ok { get; set; }
    public bool FilterEnabled { get; set; }
    public bool PacketEngineEnabled { get; set; }
    public bool AllowPacketEngineUnderHvci { get; set; }
    public bool TemperatureMonitoringEnabled { get; set; }
    public long PolicyVersion { get; set; }
    public string? PendingCommand { get; set; }
    public int HeartbeatIntervalSeconds { get; set; }
}

public sealed class KeywordDto
{
    public string Keyword { get; set; } = "";
    public int Weight { get; set; }
}

public sealed class VpnAppRuleDto
{
}

public sealed class PolicyDto
{
    public long Version { get; set; }
    public bool EngineEnabled { get; set; }
    public bool PacketEngineEnabled { get; set; }
    public bool AllowPacketEngineUnderHvci { get; set; }
    public bool ContentFilterEnabled { get; set; }
    public bool HttpsContentInspectEnabled { get; set; }
    public bool WindowCloseEnabled { get; set; }
    public bool KeywordBlockDefault { get; set; }
    public bool ShowNotifications { get; set; }
    public bool BlockQuicUdp443 { get; set; }
    public int KeywordThreshold { get; set; }
    public int LimitActivationSeconds { get; set; }
    public int LogRetentionDays { get; set; }
    public long UploadLimitBps { get; set; }
    public long DownloadLimitBps { get; set; }
    public List<string> AllowedSites { get; set; } = new();
    public List<string> BlockedSites { get; set; } = new();
    public List<KeywordDto> Keywords { get; set; } = new();
    public List<KeywordDto> TitleKeywords { get; set; } = new();
    public bool BlocklistSocialEnabled { get; set; }
    public bool BlocklistGamblingEnabled { get; set; }
    public string? BlocklistSocialVersion { get; set; }
    public bool BrowserFamilyFilterEnabled { get; set; }
    public bool BrowserExtensionEnabled { get; set; }
    public bool BrowserForceSafeSearch { get; set; }
    public bool BrowserForceYoutubeRestrict { get; set; }
    public bool BrowserBlockIncognito { get; set; }
    public bool BrowserSafeBrowsing { get; set; }
    public bool BrowserBlockDoh { get; set; }
    public bool DnsLockEnabled { get; set; }
    public string? DnsPreset { get; set; }
    public string? DnsPrimary { get; set; }
    public string? DnsSecondary { get; set; }
    public bool Ipv6Disabled { get; set; }
    public List<string> BlockedExtensions { get; set; } = new();
    public bool VpnDpiEnabled { get; set; }
    public string? VpnDpiPreset { get; set; }
    public List<VpnAppRuleDto> VpnAppRules { get; set; } = new();
}

/// <summary>OyunMenu'ye bildirilen yaş grubu kısıtı.</summary>
public sealed class ComputerAgeRestrictionDto
{
    public long ComputerId { get; set; }
    public string? MacAddress { get; set; }
    public string? Hostname { get; set; }
    public string? MachineGuid { get; set; }
    public string? DisplayName { get; set; }
    public int? AgeGroupBlockMin { get; set; }
    public string Message { get; set; } = "";
}
