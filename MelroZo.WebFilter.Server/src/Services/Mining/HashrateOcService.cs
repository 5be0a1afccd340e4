/*
 * Looks up GPU overclock profiles on the hashrate.no service for a desk's GPU, coin algorithm and
 * coin name, and writes a chosen profile to that desk's record in the database. ListAsync and
 * ApplyIndexAsync both call LoadAsync. LoadAsync holds a one-slot semaphore while it reads a JSON
 * cache file, refreshes the coin list and the per-ticker GPU list when they are older than 24
 * hours, and resolves one ticker and one GPU short name. It then returns a cached profile page
 * under seven days old, or scrapes the HTML page and caches the result. Network, parse and file
 * errors inside the fetch and cache helpers are caught, so they come back as empty lists, null or
 * a message string.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Server.Data;

namespace MelroZo.WebFilter.Server.Services.Mining;

public sealed class HashrateOcService
{
    /// <summary>
    /// Shape of the cache file: the coin list with its fetch time, plus one TickerCache per ticker.
    /// </summary>
    sealed class CacheFile
    {
        public DateTime CoinsFetchedUtc { get; set; }
        public List<RemoteCoin> Coins { get; set; } = new();
        public Dictionary<string, TickerCache> Tickers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// GPU list fetched for one ticker, and the parsed profile pages stored under each GPU's short
    /// name.
    /// </summary>
    sealed class TickerCache
    {
        public DateTime FetchedUtc { get; set; }
        public List<GpuName> Gpus { get; set; } = new();
        public Dictionary<string, CachedPage> Pages { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    sealed record RemoteCoin(string Ticker, string Name, string Algorithm);
    /// <summary>
    /// A null Ticker means no coin could be chosen, and Note then holds the message to show.
    /// </summary>
    readonly record struct TickerChoice(string? Ticker, string? Note = null);
    /// <summary>
    /// A non-null Error marks a failure, and callers check it before reading Ticker or Profiles.
    /// </summary>
    sealed class LoadResult
    {
        public string Ticker { get; init; } = "";
        public List<MiningOcProfileDto> Profiles { get; init; } = new();
        public string? Error { get; init; }
        public static LoadResult Fail(string error) => new() { Error = error };
        public static LoadResult Ok(string ticker, List<MiningOcProfileDto> profiles) => new() { Ticker = ticker, Profiles = profiles };
    }

    /// <summary>
    /// LoadAsync trusts a page only when Version is at least 2 and writes 2 on every store, so
    /// entries with a lower or missing version are fetched again.
    /// </summary>
    sealed class CachedPage
    {
        public int Version { get; set; }
        public DateTime FetchedUtc { get; set; }
        public List<MiningOcProfileDto> Profiles { get; set; } = new();
    }

    /// <summary>
    /// Name is matched against the desk's GPU text. Short goes into the page URL and is the key in
    /// TickerCache.Pages.
    /// </summary>
    sealed record GpuName(string Name, string Short);

    private const string FallbackKey = "YOUR_HASHRATE_API_KEY";

    private readonly IHttpClientFactory _http;
    private readonly string _cachePath;
    private readonly string _apiKey;
    /// <summary>
    /// Lets only one LoadAsync run at a time, so two callers cannot interleave the read, change and
    /// write of the shared cache file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The API key is read once here, so later edits to the server JSON file take effect only in a
    /// new instance.
    /// </summary>
    public HashrateOcService(IHttpClientFactory http, string dataDir, string serverJsonPath)
    {
        _http = http;
        _cachePath = Path.Combine(dataDir, "hashrate-oc.json");
        _apiKey = ReadKey(serverJsonPath);
    }

    /// <summary>
    /// A null or blank gpu makes Match return null, so the caller gets the "no OC record" message
    /// and no profiles.
    /// </summary>
    public async Task<MiningOcListDto> ListAsync(string? gpu, string algorithm, string coinName, CancellationToken ct)
    {
        var result = new MiningOcListDto { Gpu = gpu };
        var load = await LoadAsync(gpu, algorithm, coinName, ct);
        if (load.Error is not null)
        {
            result.Message = load.Error;
            return result;
        }
        result.Profiles = load.Profiles;
        result.Message = $"{load.Ticker} · {load.Profiles.Count} ölçüm. Birini seçince güç, kaydırma ve kilit bu madenciye yazılır.";
        return result;
    }

    /// <summary>
    /// index is a position in the list LoadAsync returns for this desk's GPU, algorithm and coin.
    /// It picks the row the user saw only while that list stays the same.
    /// </summary>
    public async Task<string> ApplyIndexAsync(ServerDatabase db, long computerId, int index, CancellationToken ct)
    {
        var rows = db.ListMiningOcTargets(new[] { computerId });
        // Only the first row returned for this computer id is used.
        if (rows.Count == 0) return "Masa bulunamadı.";
        var target = rows[0];
        var load = await LoadAsync(target.Gpu, target.Algorithm, target.CoinName, ct);
        if (load.Error is not null) return $"{target.Name}: {load.Error}";
        if (index < 0 || index >= load.Profiles.Count) return $"{target.Name}: bu OC satırı yok.";
        var profile = load.Profiles[index];
        // Clock locks are not separate columns; they become a miner-specific flag string that is
        // stored with the offsets.
        var extra = LocksFor(target.MinerId, profile);
        db.WriteMiningOc(target.Id, profile.Power, profile.CoreOffset, profile.MemOffset, extra, index);
        return Describe(target.Name, target.MinerId, profile, extra);
    }

    private async Task<LoadResult> LoadAsync(string? gpu, string algorithm, string coinName, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var cache = ReadCache();
            // The coin list is refreshed when it is empty or more than 24 hours old. If the fetch
            // returns nothing, the older list is kept and used.
            if (cache.Coins.Count == 0 || cache.CoinsFetchedUtc < DateTime.UtcNow.AddHours(-24))
            {
                var coins = await FetchCoinsAsync(ct);
                if (coins.Count > 0)
                {
                    cache.Coins = coins;
                    cache.CoinsFetchedUtc = DateTime.UtcNow;
                    WriteCache(cache);
                }
            }
            if (cache.Coins.Count == 0) return LoadResult.Fail("Coin listesi alınamadı.");
            var choice = Resolve(algorithm, coinName, cache.Coins);
            if (choice.Ticker is null) return LoadResult.Fail(choice.Note ?? "Bu coin hashrate.no listesinde yok.");
            var ticker = choice.Ticker;
            // A new bucket exists only in memory until a later WriteCache in this call saves it.
            if (!cache.Tickers.TryGetValue(ticker, out var bucket))
            {
                bucket = new TickerCache();
                cache.Tickers[ticker] = bucket;
            }
            // Same 24-hour rule as the coin list, applied per ticker. A failed fetch leaves the
            // older GPU list in place.
            if (bucket.Gpus.Count == 0 || bucket.FetchedUtc < DateTime.UtcNow.AddHours(-24))
            {
                var gpus = await FetchGpuListAsync(ticker, ct);
                if (gpus.Count > 0)
                {
                    bucket.Gpus = gpus;
                    bucket.FetchedUtc = DateTime.UtcNow;
                    WriteCache(cache);
                }
            }
            var gpuKey = Match(gpu, bucket.Gpus);
            if (gpuKey is null) return LoadResult.Fail($"{ticker} için bu kartta OC kaydı yok.");
            bucket.Pages.TryGetValue(gpuKey, out var page);
            // A fresh page (version 2 or higher, under seven days old) is returned without any
            // network call.
            if (page is { Version: >= 2 } && page.FetchedUtc >= DateTime.UtcNow.AddDays(-7)) return LoadResult.Ok(ticker, page.Profiles);
            var profiles = await FetchPageAsync(gpuKey, ticker, ct);
            // A null result means the request failed. An older page with a valid version is then
            // used instead of failing.
            if (profiles is null) return page is { Version: >= 2 } ? LoadResult.Ok(ticker, page.Profiles) : LoadResult.Fail($"{ticker} sayfası açılmadı.");
            // An empty result is not cached, so the next call tries the page again.
            if (profiles.Count == 0) return LoadResult.Fail($"{ticker} için bu kartta OC kaydı yok.");
            bucket.Pages[gpuKey] = new CachedPage { Version = 2, FetchedUtc = DateTime.UtcNow, Profiles = profiles };
            WriteCache(cache);
            return LoadResult.Ok(ticker, profiles);
        }
        finally { _gate.Release(); }
    }

    private async Task<List<RemoteCoin>> FetchCoinsAsync(CancellationToken ct)
    {
        var list = new List<RemoteCoin>();
        try
        {
            var client = _http.CreateClient("hashrate");
            // The response root is an object whose property values are coin objects. The property
            // names are not used.
            using var resp = await client.GetAsync("https://hashrate.no/api/v2/coins?apiKey=" + Uri.EscapeDataString(_apiKey), ct);
            if (!resp.IsSuccessStatusCode) return list;
            using var document = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            foreach (var pair in document.RootElement.EnumerateObject())
            {
                var node = pair.Value;
                // Tickers are stored in upper case. Entries with no ticker or no algorithm are
                // skipped.
                var ticker = Text(node, "ticker").Trim().ToUpperInvariant();
                var name = Text(node, "name").Trim();
                var algorithm = Text(node, "algorithm").Trim();
                if (ticker.Length == 0 || algorithm.Length == 0) continue;
                list.Add(new RemoteCoin(ticker, name, algorithm));
            }
        }
        catch { }
        return list;
    }

    private async Task<List<GpuName>> FetchGpuListAsync(string ticker, CancellationToken ct)
    {
        var list = new List<GpuName>();
        try
        {
            var client = _http.CreateClient("hashrate");
            using var resp = await client.GetAsync("https://hashrate.no/api/v2/benchmarks?coin=" + Uri.EscapeDataString(ticker) + "&apiKey=" + Uri.EscapeDataString(_apiKey), ct);
            if (!resp.IsSuccessStatusCode) return list;
            using var document = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            foreach (var pair in document.RootElement.EnumerateObject())
            {
                var node = pair.Value;
                var type = Text(node, "deviceType");
                var name = Text(node, "name");
                var shortName = Text(node, "short");
                // Only entries whose deviceType is "gpus" and that have both a name and a short
                // name are kept.
                if (!string.Equals(type, "gpus", StringComparison.OrdinalIgnoreCase) || name.Length == 0 || shortName.Length == 0) continue;
                list.Add(new GpuName(name, shortName));
            }
        }
        catch { }
        return list;
    }

    private async Task<List<MiningOcProfileDto>?> FetchPageAsync(string shortName, string ticker, CancellationToken ct)
    {
        try
        {
            var client = _http.CreateClient("hashrate");
            using var resp = await client.GetAsync("https://hashrate.no/gpus/" + WebUtility.UrlEncode(shortName) + "/" + WebUtility.UrlEncode(ticker), ct);
            if (!resp.IsSuccessStatusCode) return null;
            var html = await resp.Content.ReadAsStringAsync(ct);
            // When the site serves its page titled as estimates for all GPUs, the result is an
            // empty list rather than null. LoadAsync reports this as "no record" and does not fall
            // back to an older page.
            if (html.Contains("<title>Mining estimates for all GPUs", StringComparison.OrdinalIgnoreCase)) return new List<MiningOcProfileDto>();
            return ParseProfiles(html);
        }
        catch { return null; }
    }

    /// <summary>
    /// The HTML is split on the estimate row class. Each chunk that holds both a Core Offset and a
    /// PowerLimit label becomes one profile, so the text before the first marker is normally
    /// dropped.
    /// </summary>
    private static List<MiningOcProfileDto> ParseProfiles(string html)
    {
        var list = new List<MiningOcProfileDto>();
        foreach (var chunk in html.Split("w3-row estimate"))
        {
            if (!chunk.Contains("Core Offset", StringComparison.OrdinalIgnoreCase) || !chunk.Contains("PowerLimit", StringComparison.OrdinalIgnoreCase)) continue;
            // Each value must fall inside its range, or it becomes null. Offsets may be negative;
            // clock locks and the power limit must be positive.
            var core = Clock(Field(chunk, "Core Offset"), -500, 500);
            var coreLock = Clock(Field(chunk, "Core Clock"), 300, 4000);
            var mem = Clock(Field(chunk, "Memory Offset"), -2000, 2000);
            var memLock = Clock(Field(chunk, "Memory Clock"), 1000, 12000);
            var power = Clock(Field(chunk, "PowerLimit"), 40, 450) ?? 0;
            // The power limit is rounded to the nearest 5 W, for example 173 gives 34.6, which
            // rounds to 35, so 175 W; 172 gives 34.4, so 170 W.
            if (power > 0) power = (int)(Math.Round(power / 5.0) * 5);
            // A chunk with no power limit, offset or lock in range is dropped, and it takes no
            // index.
            if (power == 0 && core is null && coreLock is null && mem is null && memLock is null) continue;
            var level = Field(chunk, "Level");
            var when = Field(chunk, "Time");
            var miner = Field(chunk, "Miner");
            var memory = Field(chunk, "Memory");
            var hashrate = Field(chunk, "Hashrate");
            var efficiency = Field(chunk, "Efficiency");
            var reported = Reported(chunk);
            // Index is read before the Add, so indexes run 0, 1, 2 in list order. The title number
            // is list.Count + 1, which makes it one-based.
            list.Add(new MiningOcProfileDto
            {
                Index = list.Count,
                Power = power,
                CoreOffset = core ?? 0,
                MemOffset = mem ?? 0,
                CoreLock = coreLock,
                MemLock = memLock,
                Title = Title(list.Count + 1, level, when, hashrate),
                Lines = Lines(power, reported, efficiency, core, coreLock, mem, memLock, memory, miner)
            });
        }
        return list;
    }

    /// <summary>
    /// Finds the label cell and the ocValue cell right after it. The lazy group stops at the first
    /// closing cell. The exact "&gt;label&lt;/td&gt;" form keeps "Memory" from matching "Memory
    /// Offset". Inner tags become spaces and runs of whitespace collapse to one. A missing label
    /// gives "".
    /// </summary>
    private static string Field(string html, string label)
    {
        var match = Regex.Match(html,
            ">" + Regex.Escape(label) + "</td><td class='ocValue'>(.*?)</td>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!match.Success) return "";
        var inner = Regex.Replace(match.Groups[1].Value, "<[^>]+>", " ");
        return SpaceRx.Replace(inner, " ").Trim();
    }

    /// <summary>
    /// The reported value's label ends in a closing span, so Field's pattern cannot find it.
    /// </summary>
    private static string Reported(string html)
    {
        var match = Regex.Match(html,
            "reported</span></td><td class='ocValue'>(.*?)</td>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!match.Success) return "";
        return SpaceRx.Replace(Regex.Replace(match.Groups[1].Value, "<[^>]+>", " "), " ").Trim();
    }

    private static string Title(int number, string level, string when, string hashrate)
    {
        var parts = new List<string> { number + "." };
        if (level.Length > 0) parts.Add(level);
        // A value that starts with yyyy-mm-dd is rearranged to dd.mm.yyyy. Any other non-empty
        // text is used as it is.
        if (when.Length >= 10 && when[4] == '-' && when[7] == '-') parts.Add(when[8..10] + "." + when[5..7] + "." + when[..4]);
        else if (when.Length > 0) parts.Add(when);
        if (hashrate.Length > 0) parts.Add(hashrate);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Builds three lines for power, core and memory. A fourth line with memory and source is added
    /// only when one of them is present.
    /// </summary>
    private static string Lines(int power, string measured, string efficiency, int? coreOffset, int? coreLock, int? memOffset, int? memLock, string memory, string source)
    {
        var first = power > 0 ? "Güç sınırı " + power + " W" : "Güç sınırı yok";
        if (measured.Length > 0) first += ". Ölçülen " + measured;
        if (efficiency.Length > 0) first += ". Verim " + efficiency;
        var second = "Çekirdek kaydırma " + Signed(coreOffset) + ". Çekirdek kilidi " + Lock(coreLock);
        var third = "Bellek kaydırma " + Signed(memOffset) + ". Bellek kilidi " + Lock(memLock);
        var fourth = "";
        if (memory.Length > 0) fourth += memory;
        if (source.Length > 0) fourth += (fourth.Length > 0 ? ". Ölçen " : "Ölçen ") + source;
        return first + ".\n" + second + ".\n" + third + "." + (fourth.Length > 0 ? "\n" + fourth + "." : "");
    }

    /// <summary>
    /// Null and zero both print as "yok". Positive values get an explicit plus sign.
    /// </summary>
    private static string Signed(int? value)
    {
        if (value is null or 0) return "yok";
        return value > 0 ? "+" + value : value.ToString()!;
    }

    private static string Lock(int? value) => value is { } mhz ? mhz + " MHz" : "yok";

    /// <summary>
    /// Both sides are upper-cased with whitespace collapsed. The longest GPU name of at least 4
    /// characters found inside the desk text wins. If the text contains both "ABC 10" and "ABC 10
    /// TI", the second is chosen.
    /// </summary>
    private static string? Match(string? gpu, List<GpuName> names)
    {
        var key = Norm(gpu ?? "");
        if (key.Length == 0) return null;
        GpuName? best = null;
        foreach (var item in names)
        {
            var name = Norm(item.Name);
            if (name.Length < 4) continue;
            if (!key.Contains(name, StringComparison.Ordinal)) continue;
            if (best is null || name.Length > Norm(best.Name).Length) best = item;
        }
        return best?.Short;
    }

    /// <summary>
    /// Known miner ids map to their own lock flags, and an unknown id returns "". For example,
    /// "bzminer" with CoreLock 1500 and no MemLock gives "--oc-lock-core-clock 1500".
    /// </summary>
    public static string LocksFor(string minerId, MiningOcProfileDto profile)
    {
        string? core = profile.CoreLock is { } c ? c.ToString() : null;
        string? mem = profile.MemLock is { } m ? m.ToString() : null;
        string extra;
        switch (minerId)
        {
            case "bzminer":
                extra = Join(core is null ? null : "--oc-lock-core-clock " + core, mem is null ? null : "--oc-lock-memory-clock " + mem);
                break;
            case "srbminer":
                extra = Join(core is null ? null : "--gpu-cclock0 " + core, mem is null ? null : "--gpu-mclock0 " + mem);
                break;
            case "wildrig":
                extra = Join(core is null ? null : "--gpu-core-clock " + core, mem is null ? null : "--gpu-memory-clock " + mem);
                break;
            case "forge":
                extra = Join(core is null ? null : "--cclk " + core, mem is null ? null : "--mclk " + mem);
                break;
            case "onezero":
                extra = Join(core is null ? null : "--cclk " + core, mem is null ? null : "--mclk " + mem);
                break;
            case "peakminer":
                extra = Join(core is null ? null : "--gpu-lcore " + core, mem is null ? null : "--gpu-lmem " + mem);
                break;
            case "rgminer":
                // This miner's flags take a device prefix "0:" before the clock value.
                extra = Join(core is null ? null : "--lock-cclock 0:" + core, mem is null ? null : "--lock-mclock 0:" + mem);
                break;
            case "fl4sh":
                extra = Join(core is null ? null : "--lock-cclock " + core, mem is null ? null : "--lock-mclock " + mem);
                break;
            default:
                extra = "";
                break;
        }
        return extra;
    }

    /// <summary>
    /// Builds the reply after a profile is applied. The lock sentence appears only when LocksFor
    /// produced flags.
    /// </summary>
    private static string Describe(string desk, string minerId, MiningOcProfileDto profile, string extra)
    {
        var power = profile.Power > 0 ? profile.Power + " W" : "güç yok";
        var core = profile.CoreOffset > 0 ? "çekirdek +" + profile.CoreOffset : profile.CoreOffset < 0 ? "çekirdek " + profile.CoreOffset : "çekirdek 0";
        var mem = profile.MemOffset > 0 ? "bellek +" + profile.MemOffset : profile.MemOffset < 0 ? "bellek " + profile.MemOffset : "bellek 0";
        var flags = extra.Length == 0 ? "" : " Kilit " + minerId + " komutuna yazıldı.";
        return desk + ": " + power + ", " + core + ", " + mem + "." + flags;
    }

    /// <summary>
    /// Joins two optional flags with one space, skipping any that is null or empty. Two empty
    /// inputs give "".
    /// </summary>
    private static string Join(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a)) return b ?? "";
        if (string.IsNullOrEmpty(b)) return a;
        return a + " " + b;
    }

    /// <summary>
    /// Reads an optional sign and the leading digits, and ignores any trailing unit text. For
    /// example, "+250 MHz" with range -500..500 gives 250, "600" in that range gives null, and text
    /// starting with "Not" gives null.
    /// </summary>
    private static int? Clock(string raw, int min, int max)
    {
        var text = raw.Trim();
        if (text.Length == 0 || text.StartsWith("Not", StringComparison.OrdinalIgnoreCase)) return null;
        var sign = 1;
        var index = 0;
        if (text[0] == '-') { sign = -1; index++; }
        else if (text[0] == '+') index++;
        var value = 0;
        var any = false;
        while (index < text.Length && char.IsDigit(text[index])) { any = true; value = value * 10 + (text[index] - '0'); index++; }
        if (!any) return null;
        value *= sign;
        return value < min || value > max ? null : value;
    }

    /// <summary>
    /// Algorithm names are folded and aliased on both sides. A coin also counts as a match when its
    /// folded ticker equals the folded algorithm. With several matches, the coin name must pick out
    /// exactly one of them; otherwise the message lists up to six tickers.
    /// </summary>
    private static TickerChoice Resolve(string algorithm, string coinName, List<RemoteCoin> coins)
    {
        var algo = Alias(Fold(algorithm));
        if (algo.Length == 0) return new TickerChoice(null, "Coin algoritması yok.");
        var same = coins.Where(c => Alias(Fold(c.Algorithm)) == algo || Fold(c.Ticker) == algo).ToList();
        if (same.Count == 0) return new TickerChoice(null, "Bu coin hashrate.no listesinde yok.");
        if (same.Count == 1) return new TickerChoice(same[0].Ticker);
        var named = same.Where(c => NameHits(coinName, c)).ToList();
        if (named.Count == 1) return new TickerChoice(named[0].Ticker);
        var list = string.Join(", ", same.Take(6).Select(c => c.Ticker));
        return new TickerChoice(null, "Bu algoritma birden fazla coine ait: " + list + ". Coin adını bunlardan biri yapın.");
    }

    /// <summary>
    /// Maps folded spellings to the folded form used for comparison, and it is applied to both the
    /// desk's algorithm and the remote one.
    /// </summary>
    private static string Alias(string folded) => folded switch
    {
        "pearlhash" => "pearlpow",
        "progpowzano" => "progpowz",
        _ => folded
    };

    /// <summary>
    /// Keeps only letters and digits in lower case, so "Abc-2 X" becomes "abc2x".
    /// </summary>
    private static string Fold(string value)
    {
        var chars = value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray();
        return new string(chars);
    }

    /// <summary>
    /// An exact match on the folded ticker or name wins. Otherwise, when both sides have at least 4
    /// characters, either one containing the other counts.
    /// </summary>
    private static bool NameHits(string coinName, RemoteCoin coin)
    {
        var want = Fold(coinName);
        var name = Fold(coin.Name);
        var ticker = Fold(coin.Ticker);
        if (want.Length == 0) return false;
        if (want == ticker || want == name) return true;
        return want.Length >= 4 && name.Length >= 4 && (name.Contains(want, StringComparison.Ordinal) || want.Contains(name, StringComparison.Ordinal));
    }

    private static string Norm(string value) => SpaceRx.Replace(value.ToUpperInvariant(), " ").Trim();

    /// <summary>
    /// A missing or non-string property gives "", so callers only need to check the length.
    /// </summary>
    private static string Text(JsonElement node, string name)
    {
        if (!node.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return "";
        return value.GetString() ?? "";
    }

    /// <summary>
    /// Reads hashrateApiKey from the server JSON file. A missing file, a parse error, a non-string
    /// value or an empty string all lead to FallbackKey.
    /// </summary>
    private static string ReadKey(string serverJsonPath)
    {
        try
        {
            if (!File.Exists(serverJsonPath)) return FallbackKey;
            using var document = JsonDocument.Parse(File.ReadAllText(serverJsonPath));
            if (document.RootElement.TryGetProperty("hashrateApiKey", out var value))
            {
                var key = value.GetString()?.Trim();
                if (!string.IsNullOrEmpty(key)) return key;
            }
        }
        catch { }
        return FallbackKey;
    }

    /// <summary>
    /// Any read or parse failure returns an empty cache, which makes LoadAsync fetch everything
    /// again.
    /// </summary>
    private CacheFile ReadCache()
    {
        try
        {
            if (!File.Exists(_cachePath)) return new CacheFile();
            return JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(_cachePath)) ?? new CacheFile();
        }
        catch { return new CacheFile(); }
    }

    /// <summary>
    /// Rewrites the whole cache on each call. Write failures are ignored, so the data in memory is
    /// still used for the current call.
    /// </summary>
    private void WriteCache(CacheFile cache)
    {
        try { File.WriteAllText(_cachePath, JsonSerializer.Serialize(cache)); }
        catch { }
    }

    /// <summary>
    /// Shared by Field, Reported and Norm to collapse runs of whitespace into one space.
    /// </summary>
    private static readonly Regex SpaceRx = new(@"\s+", RegexOptions.Compiled);
}
