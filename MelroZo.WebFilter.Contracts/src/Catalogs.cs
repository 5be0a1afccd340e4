namespace MelroZo.WebFilter.Contracts;

public sealed class DnsPresetEntry
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Primary { get; init; } = "";
    public string Secondary { get; init; } = "";
    public bool AdultFilter { get; init; }
    public bool MalwareFilter { get; init; }
    public bool AdsFilter { get; init; }
    public string FiltersSummary { get; init; } = "";
}

/// <summary>Panelde seçilen DNS hazırları; istemci DNS kilidi aynı listeyi kullanır.</summary>
public static class DnsPresetCatalog
{
    public static IReadOnlyList<DnsPresetEntry> All { get; } =
    [
        new() { Id = "cloudflare_family", Title = "Cloudflare Aile", Primary = "1.1.1.3", Secondary = "1.0.0.3", AdultFilter = true, MalwareFilter = true, FiltersSummary = "Yetişkin içerik ve zararlı siteler DNS'te engellenir." },
        new() { Id = "cloudflare", Title = "Cloudflare", Primary = "1.1.1.1", Secondary = "1.0.0.1", FiltersSummary = "Filtresiz hızlı DNS." },
        new() { Id = "google", Title = "Google", Primary = "8.8.8.8", Secondary = "8.8.4.4", FiltersSummary = "Filtresiz DNS." },
        new() { Id = "custom", Title = "Özel", FiltersSummary = "Birincil ve ikincil DNS elle yazılır." },
    ];

    public static DnsPresetEntry? Find(string? id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Hazırın adreslerini verir; "custom" ya da bilinmeyen hazırda verilen adresler kullanılır.</summary>
    public static (string Primary, string Secondary) Resolve(string? preset, string? primary, string? secondary)
    {
        var entry = Find(preset);
        if (entry is null || entry.Id == "custom")
            return ((primary ?? "").Trim(), (secondary ?? "").Trim());
        return (entry.Primary, entry.Secondary);
    }
}

public sealed class MiningCoinChoice
{
    public string Name { get; init; } = "";
    public string Algorithm { get; init; } = "";
    public string Pool { get; init; } = "";
}

/// <summary>Hazır coin ve havuz seçimleri (madenci paketlerinin komutlarındaki havuzlar).</summary>
public static class MiningCoinCatalog
{
    public static IReadOnlyList<MiningCoinChoice> All { get; } =
    [
        new() { Name = "Pearl (PRL)", Algorithm = "pearlhash", Pool = "prl-eu.kryptex.network:7048" },
    ];

    public static IReadOnlyList<MiningCoinChoice> Pools { get; } =
    [
        new() { Name = "Kryptex EU", Algorithm = "pearlhash", Pool = "prl-eu.kryptex.network:7048" },
        new() { Name = "PearlHash", Algorithm = "pearlhash", Pool = "pool.pearlhash.xyz:9000" },
    ];
}

/// <summary>Hangi madenci programının algoritmaya ve havuza uyduğu.</summary>
public static class MiningProgramFit
{
    // Pearl'ü tüm paketler kazır; diğer algoritmaları yalnız WildRig.
    private static readonly string[] WildRigAlgorithms = ["kawpow", "qhash", "firopow", "evrprogpow", "meowpow"];

    private static bool IsPearl(string? algorithm)
    {
        var a = (algorithm ?? "").Trim().ToLowerInvariant();
        return a.Length == 0 || a.StartsWith("pearl") || a == "prl";
    }

    public static bool Allows(string? algorithm, string minerId)
    {
        if (IsPearl(algorithm)) return MiningProgramList.Find(minerId) is not null;
        return string.Equals(minerId, "wildrig", StringComparison.OrdinalIgnoreCase)
               && WildRigAlgorithms.Contains((algorithm ?? "").Trim().ToLowerInvariant());
    }

    public static IReadOnlyList<MiningProgramChoice> Programs(string? algorithm, string? pool) =>
        MiningProgramList.All.Where(p => Allows(algorithm, p.Id)).ToList();

    public static string Caption(string? algorithm, string? gpu, string? pool)
    {
        var list = Programs(algorithm, pool).Where(p => p.Fits(gpu)).ToList();
        var algo = string.IsNullOrWhiteSpace(algorithm) ? "pearlhash" : algorithm.Trim();
        if (list.Count == 0)
            return algo + " için uygun program yok.";
        return algo + " için uygun programlar: " + string.Join(", ", list.Select(p => p.Name.Trim()));
    }
}
