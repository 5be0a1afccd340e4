namespace MelroZo.WebFilter.Contracts;

public sealed class TemperatureSnapshotDto
{
    public double? CpuTemperature { get; set; }
    public double? GpuTemperature { get; set; }
    public double? GpuMemoryTemperature { get; set; }
    public double? MotherboardTemperature { get; set; }
    public double? GpuPowerWatts { get; set; }
    public string? CpuTemperatureSource { get; set; }
    public string? GpuTemperatureSource { get; set; }
    public DateTime? SampledUtc { get; set; }
}

public sealed class TemperatureSummaryDto
{
    public int Days { get; set; }
    public List<TemperatureComputerSummaryDto> Computers { get; set; } = new();
    public string? HottestComputerName { get; set; }
    public double? HottestPeakC { get; set; }
    public double? MaxGpuC { get; set; }
    public int TotalWarnMinutes { get; set; }
    public int TotalCritMinutes { get; set; }
}

public sealed class TemperatureComputerSummaryDto
{
    public long ComputerId { get; set; }
    public string DisplayName { get; set; } = "";
    public double? MaxCpu { get; set; }
    public double? MaxGpu { get; set; }
    public double? MaxVram { get; set; }
    public double? MaxMotherboard { get; set; }
    public double? AvgCpu { get; set; }
    public int WarnMinutes { get; set; }
    public int CritMinutes { get; set; }
}
