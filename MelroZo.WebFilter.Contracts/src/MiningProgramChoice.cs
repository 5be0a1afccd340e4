namespace MelroZo.WebFilter.Contracts;

/// <summary>Seçilebilir madenci motoru.</summary>
public sealed class MiningProgramChoice
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Exe { get; init; } = "";
    /// <summary>both | nvidia | amd</summary>
    public string Cards { get; init; } = "both";

    public bool Fits(string? gpu)
    {
        if (Cards is not ("nvidia" or "amd")) return true;
        var g = gpu ?? "";
        if (string.IsNullOrWhiteSpace(g) || g == "—") return true;
        var nv = g.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                 || g.Contains("GeForce", StringComparison.OrdinalIgnoreCase)
                 || g.Contains("GTX", StringComparison.OrdinalIgnoreCase)
                 || g.Contains("RTX", StringComparison.OrdinalIgnoreCase);
        var amd = g.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
                  || g.Contains("AMD", StringComparison.OrdinalIgnoreCase);
        if (nv == amd) return true;
        return Cards == "nvidia" ? nv : amd;
    }
}

public static class MiningProgramList
{
    public const string DefaultId = "srbminer";

    public static IReadOnlyList<MiningProgramChoice> All { get; } =
    [
        new() { Id = "srbminer", Name = "SRBMiner", Exe = "SRBMiner-MULTI.exe" },
        new() { Id = "krig", Name = "KRig", Exe = "krig-miner.exe" },
        new() { Id = "forge", Name = "ForgeMiner", Exe = "forge.exe" },
        new() { Id = "bzminer", Name = "BzMiner  Önerilen", Exe = "bzminer.exe" },
        new() { Id = "peakminer", Name = "PeakMiner", Exe = "peakminer.exe", Cards = "nvidia" },
        new() { Id = "rgminer", Name = "RGMiner", Exe = "rgminer.exe", Cards = "nvidia" },
        new() { Id = "fl4sh", Name = "Fl4shMiner", Exe = "fl4shminer.exe", Cards = "nvidia" },
        new() { Id = "onezero", Name = "OneZeroMiner", Exe = "onezerominer.exe", Cards = "nvidia" },
        new() { Id = "wildrig", Name = "WildRig", Exe = "wildrig.exe" },
    ];

    public static MiningProgramChoice? Find(string? id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static MiningProgramChoice Default => Find(DefaultId) ?? All[0];
}
