namespace MelroZo.WebFilter.Contracts;

public sealed class MiningCoinRequest
{
    public string? Name { get; set; }
    public string? Wallet { get; set; }
    public string? Pool { get; set; }
    public string? Algorithm { get; set; }
}

public sealed class MiningEnabledRequest
{
    public bool Enabled { get; set; }
}

public sealed class MiningMouseHoldRequest
{
    public int Seconds { get; set; }
}

public sealed class MiningRecheckRequest
{
    public int Seconds { get; set; }
}

public sealed class MiningCafeModeRequest
{
    /// <summary>pan | every | off</summary>
    public string Mode { get; set; } = "off";
}

public sealed class MiningAssignRequest
{
    public List<long> ComputerIds { get; set; } = new();
    public bool ResetOc { get; set; }
    public int? OcIndex { get; set; }
    /// <summary>run | stop</summary>
    public string? State { get; set; }
    public long? CoinId { get; set; }
    public string? MinerId { get; set; }
    /// <summary>auto | manual</summary>
    public string? FanMode { get; set; }
    public int? FanPercent { get; set; }
    public int? PowerWatts { get; set; }
    public int? CoreMhz { get; set; }
    public int? MemMhz { get; set; }
    public string? ExtraArgs { get; set; }
}

public sealed class MiningCoinDto
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Wallet { get; set; } = "";
    public string Pool { get; set; } = "";
    public string Algorithm { get; set; } = "";
}

/// <summary>Masadan gelen kazım hatası satırı.</summary>
public sealed class MiningErrorDto
{
    public string Name { get; set; } = "";
    public string TimeText { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class MiningPcDto
{
    public long ComputerId { get; set; }
    public string Name { get; set; } = "";
    public string? Gpu { get; set; }
    public string? GpuMemory { get; set; }
    public long CoinId { get; set; }
    public string? Coin { get; set; }
    public string? MinerId { get; set; }
    public string? ExtraArgs { get; set; }
    public string Note { get; set; } = "";
    public bool Running { get; set; }
    public bool Online { get; set; }
    public double HashrateMhs { get; set; }
    public double? GpuTemp { get; set; }
    public double? VramTemp { get; set; }
    public double? GpuPowerWatts { get; set; }
    public string FanMode { get; set; } = "auto";
    public int FanPercent { get; set; }
    public int PowerWatts { get; set; }
    public int CoreMhz { get; set; }
    public int MemMhz { get; set; }
    /// <summary>-1: OC seçimi yok.</summary>
    public int OcIndex { get; set; } = -1;
    public double TodayHours { get; set; }
    public double TotalHours { get; set; }
    public int TodayStops { get; set; }
    public int TotalStops { get; set; }
}

public sealed class MiningDeskDto
{
    public List<MiningCoinDto> Coins { get; set; } = new();
    public List<MiningErrorDto>? Errors { get; set; }
    public List<MiningPcDto> Pcs { get; set; } = new();
    public int MouseHoldSeconds { get; set; }
    public int RecheckSeconds { get; set; }
    public bool Enabled { get; set; }
    public bool PanCafe { get; set; }
    public bool EveryCafe { get; set; }
    public bool LockMonitorOff { get; set; }
}

/// <summary>Masaya giden kazım emri.</summary>
public sealed class MiningOrderDto
{
    public bool Ok { get; set; }
    public bool Run { get; set; }
    public string? Coin { get; set; }
    public string? Algorithm { get; set; }
    public string? Pool { get; set; }
    public string? Wallet { get; set; }
    public string? Worker { get; set; }
    public string? MinerId { get; set; }
    public string? Exe { get; set; }
    public string FanMode { get; set; } = "auto";
    public int FanPercent { get; set; }
    public int PowerWatts { get; set; }
    public int CoreMhz { get; set; }
    public int MemMhz { get; set; }
    public string? ExtraArgs { get; set; }
    public int MouseHoldSeconds { get; set; }
    public int RecheckSeconds { get; set; }
    public bool PanCafe { get; set; }
    public bool EveryCafe { get; set; }
    public bool LockMonitorOff { get; set; }
}

/// <summary>Masanın kazım durumu bildirimi.</summary>
public sealed class MiningReportDto
{
    public long ComputerId { get; set; }
    public string AgentToken { get; set; } = "";
    public bool Running { get; set; }
    public double HashrateMhs { get; set; }
    public string? Note { get; set; }
    public string? Error { get; set; }
}

public sealed class MiningOcListDto
{
    public string? Gpu { get; set; }
    public string? Message { get; set; }
    public List<MiningOcProfileDto> Profiles { get; set; } = new();
}

public sealed class MiningOcProfileDto
{
    public int Index { get; set; }
    public int Power { get; set; }
    public int CoreOffset { get; set; }
    public int MemOffset { get; set; }
    public int? CoreLock { get; set; }
    public int? MemLock { get; set; }
    public string Title { get; set; } = "";
    public string Lines { get; set; } = "";
    public bool Chosen { get; set; }
    public string ButtonText { get; set; } = "";
}

public sealed class MinerUpdateDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Update { get; set; }
}
