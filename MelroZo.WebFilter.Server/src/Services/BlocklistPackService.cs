/*
 * Downloads domain blocklists for the enabled categories (adult and gambling) and merges them into
 * one case-insensitive set. The set is written to a single domains file under the data directory,
 * and its version, count and time are stored in the database. Each category has two sources, and
 * each source is tried over three URLs in order with up to three attempts per URL.
 * UpdateIfDueAsync checks the settings and a six-hour age first. DownloadAndPublishAsync then runs
 * the work under a one-slot semaphore, so only one run writes the file at a time. A failed run
 * leaves the previous file and metadata as they were and records a message in LastError.
 */
using System.Net;
using System.Net.Http;
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Core.Blocklists;
using MelroZo.WebFilter.Server.Data;

namespace MelroZo.WebFilter.Server.Services;

public sealed class BlocklistPackService
{
    /// <summary>Yetiskin içerik — StevenBlack porn-only.</summary>
    public const string PornStevenBlack =
        "https://raw.githubusercontent.com/StevenBlack/hosts/master/alternates/porn-only/hosts";
    /// <summary>
    /// Each source has three URLs, tried in this order: primary, CDN mirror, then fallback.
    /// BuildSources keeps that order.
    /// </summary>
    public const string PornStevenBlackCdn =
        "https://cdn.jsdelivr.net/gh/StevenBlack/hosts@master/alternates/porn-only/hosts";
    public const string PornStevenBlackFallback =
        "http://sbc.io/hosts/alternates/porn-only/hosts";
    public const string PornBlockListProject =
        "https://raw.githubusercontent.com/blocklistproject/Lists/master/porn.txt";
    public const string PornBlockListProjectCdn =
        "https://cdn.jsdelivr.net/gh/blocklistproject/Lists@master/porn.txt";
    public const string PornBlockListProjectFallback =
        "https://blocklistproject.github.io/Lists/porn.txt";

    /// <summary>Kumar — StevenBlack gambling-only + BlockListProject gambling.</summary>
    public const string GamblingStevenBlack =
        "https://raw.githubusercontent.com/StevenBlack/hosts/master/alternates/gambling-only/hosts";
    public const string GamblingStevenBlackCdn =
        "https://cdn.jsdelivr.net/gh/StevenBlack/hosts@master/alternates/gambling-only/hosts";
    public const string GamblingStevenBlackFallback =
        "http://sbc.io/hosts/alternates/gambling-only/hosts";
    public const string GamblingBlockListProject =
        "https://raw.githubusercontent.com/blocklistproject/Lists/master/gambling.txt";
    public const string GamblingBlockListProjectCdn =
        "https://cdn.jsdelivr.net/gh/blocklistproject/Lists@master/gambling.txt";
    public const string GamblingBlockListProjectFallback =
        "https://blocklistproject.github.io/Lists/gambling.txt";

    private readonly ServerDatabase _db;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<BlocklistPackService> _logger;
    private readonly string _dir;
    /// <summary>
    /// Allows one download at a time. A second caller waits instead of skipping, so it starts a
    /// fresh run after the first one finishes.
    /// </summary>
    private readonly SemaphoreSlim _downloadLock = new(1, 1);
    /// <summary>
    /// Cleared at the start of each run and set only when the merge fails, so it describes the most
    /// recent run.
    /// </summary>
    private string? _lastError;

    public BlocklistPackService(
        ServerDatabase db,
        IHttpClientFactory httpFactory,
        ILogger<BlocklistPackService> logger)
    {
        _db = db;
        _httpFactory = httpFactory;
        _logger = logger;
        _dir = Path.Combine(db.DataDir, "blocklists");
        Directory.CreateDirectory(_dir);
        // Runs on every construction and deletes a leftover social.domains file if one exists. Any
        // file-system error is swallowed so that construction still completes.
        TryMigrateAwayFromSocialPack();
    }

    /// <summary>
    /// The one output file for every enabled category. It keeps this name even when only gambling
    /// is on.
    /// </summary>
    public string DomainsPath => Path.Combine(_dir, "porn.domains");

    /// <summary>
    /// An empty file counts as missing, so UpdateIfDueAsync and the worker both treat it as needing
    /// a download.
    /// </summary>
    public bool HasPackFile =>
        File.Exists(DomainsPath) && new FileInfo(DomainsPath).Length > 0;

    public string? LastError => _lastError;

    public static bool AnyPackEnabled(bool adult, bool gambling) => adult || gambling;

    private void TryMigrateAwayFromSocialPack()
    {
        try
        {
            var legacySocial = Path.Combine(_dir, "social.domains");
            if (File.Exists(legacySocial))
                File.Delete(legacySocial);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Returns two named sources per enabled category, adult first. With both flags false the list
    /// is empty, but DownloadAndPublishCoreAsync returns before calling it in that case.
    /// </summary>
    private static List<(string Name, string[] Urls)> BuildSources(bool adult, bool gambling)
    {
        var list = new List<(string, string[])>();
        if (adult)
        {
            list.Add(("StevenBlack-Porn", [PornStevenBlack, PornStevenBlackCdn, PornStevenBlackFallback]));
            list.Add(("BlockListProject-Porn", [PornBlockListProject, PornBlockListProjectCdn, PornBlockListProjectFallback]));
        }
        if (gambling)
        {
            list.Add(("StevenBlack-Gambling", [GamblingStevenBlack, GamblingStevenBlackCdn, GamblingStevenBlackFallback]));
            list.Add(("BlockListProject-Gambling", [GamblingBlockListProject, GamblingBlockListProjectCdn, GamblingBlockListProjectFallback]));
        }
        return list;
    }

    public async Task<bool> UpdateIfDueAsync(CancellationToken ct, bool force = false)
    {
        var s = _db.GetSettings();
        // With force, the call goes ahead even when both categories are disabled; the core method
        // then deletes the file and resets the metadata.
        if (!AnyPackEnabled(s.BlocklistSocialEnabled, s.BlocklistGamblingEnabled) && !force)
            return false;
        // Skips only when all three hold: not forced, last update under six hours old, and a
        // non-empty file present. A missing file triggers a download whatever its age.
        if (!force && !IsDue(s.BlocklistSocialUpdatedUtc) && HasPackFile)
            return false;
        return await DownloadAndPublishAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing or unparseable timestamp counts as due. Example: a value stored at 00:00 UTC and
    /// checked at 05:59 gives false; checked at 06:00 it gives true.
    /// </summary>
    public static bool IsDue(string? updatedUtcIso)
    {
        if (string.IsNullOrWhiteSpace(updatedUtcIso)) return true;
        if (!DateTime.TryParse(updatedUtcIso, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var when))
            return true;
        return DateTime.UtcNow - when.ToUniversalTime() >= TimeSpan.FromHours(6);
    }

    public async Task<bool> DownloadAndPublishAsync(CancellationToken ct)
    {
        // Cancellation while waiting throws before the try block is entered, so the finally never
        // releases a lock that was not taken.
        await _downloadLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await DownloadAndPublishCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _downloadLock.Release();
        }
    }

    private async Task<bool> DownloadAndPublishCoreAsync(CancellationToken ct)
    {
        _lastError = null;
        var s = _db.GetSettings();
        var adult = s.BlocklistSocialEnabled;
        var gambling = s.BlocklistGamblingEnabled;
        // With both categories off, the file is deleted and the metadata is reset to an empty
        // version and a zero count. The run then reports success.
        if (!AnyPackEnabled(adult, gambling))
        {
            try { if (File.Exists(DomainsPath)) File.Delete(DomainsPath); } catch { /* ignore */ }
            _db.SetBlocklistSocialMeta("", 0, DateTime.UtcNow);
            return true;
        }

        var sources = BuildSources(adult, gambling);

        var http = _httpFactory.CreateClient("blocklist");
        // Compares case-insensitively so that a domain listed by two sources is counted once.
        var merged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var okSources = 0;
        var failNotes = new List<string>();

        foreach (var (name, urls) in sources)
        {
            // Null means every URL for this source failed. The remaining sources still run, so one
            // good source is enough to publish if the total reaches the minimum.
            var set = await TryDownloadAsync(http, name, urls, ct).ConfigureAwait(false);
            if (set == null)
            {
                failNotes.Add(name);
                continue;
            }
            var before = merged.Count;
            merged.UnionWith(set);
            okSources++;
            _logger.LogInformation("Blocklist {Name}: +{Added} yeni (kaynak {SrcCount}, birlesik {Total})",
                name, merged.Count - before, set.Count, merged.Count);
        }

        // A gambling-only set needs at least 80 domains; any set that includes adult needs at
        // least 100. Below that, the existing file is left untouched.
        var minTotal = gambling && !adult ? 80 : 100;
        if (okSources == 0 || merged.Count < minTotal)
        {
            // The message names the failed sources if there are any. Otherwise the sources
            // downloaded but their merged set came out below the minimum.
            _lastError = failNotes.Count > 0
                ? "GitHub listesi indirilemedi (" + string.Join(", ", failNotes) + "). Biraz sonra tekrar deneyin."
                : "GitHub listesi cok kucuk veya bos geldi. Biraz sonra tekrar deneyin.";
            _logger.LogError("Blocklist birlestirme basarisiz (kaynak={Ok}, domain={Count})", okSources, merged.Count);
            return false;
        }

        var version = HostsBlocklistParser.ComputeVersion(merged);
        // Read before the metadata is updated so it can be compared with the new version.
        var prev = _db.GetSettings().BlocklistSocialVersion;
        HostsBlocklistParser.WriteDomainList(DomainsPath, merged);
        _db.SetBlocklistSocialMeta(version, merged.Count, DateTime.UtcNow);
        _lastError = null;
        var changed = !string.Equals(prev, version, StringComparison.OrdinalIgnoreCase);
        _logger.LogInformation(
            "Blocklist hazir: {Count} domain (yetiskin={Adult}, kumar={Gambling}, kaynak={Sources}), version={Ver}",
            merged.Count, adult, gambling, okSources, version);
        // Returns true for a new version or when no previous version was recorded. An identical
        // rebuild returns false, even though the file and timestamp were rewritten.
        return changed || string.IsNullOrEmpty(prev);
    }

    private async Task<HashSet<string>?> TryDownloadAsync(
        HttpClient http,
        string name,
        string[] urls,
        CancellationToken ct)
    {
        Exception? lastEx = null;
        foreach (var url in urls)
        {
            // Up to three attempts per URL. A break moves on to the next URL; a continue retries
            // the same one.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    _logger.LogInformation("Blocklist indiriliyor ({Name}) deneme {Attempt}: {Url}", name, attempt, url);
                    using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                        .ConfigureAwait(false);
                    // 5xx and 429 responses count as temporary. The code waits 2, 4, then 6
                    // seconds and retries the same URL, and after the third attempt it tries the
                    // next URL.
                    if ((int)resp.StatusCode >= 500 || resp.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        lastEx = new HttpRequestException($"HTTP {(int)resp.StatusCode} ({url})", null, resp.StatusCode);
                        _logger.LogWarning("Blocklist gecici hata ({Name}): HTTP {Code} {Url}", name, (int)resp.StatusCode, url);
                        await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct).ConfigureAwait(false);
                        continue;
                    }
                    // Any other non-success code, such as 404, goes straight to the next URL with
                    // no retry.
                    if (!resp.IsSuccessStatusCode)
                    {
                        lastEx = new HttpRequestException($"HTTP {(int)resp.StatusCode} ({url})", null, resp.StatusCode);
                        break;
                    }

                    // Because only the headers were awaited, the body is streamed into the parser
                    // instead of being buffered first.
                    await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    using var reader = new StreamReader(stream);
                    var set = HostsBlocklistParser.ParseToSet(reader);
                    // Fewer than 50 parsed domains counts as a bad response, so the next URL is
                    // tried.
                    if (set.Count < 50)
                    {
                        _logger.LogWarning("Blocklist {Name} cok kucuk ({Count}), atlandi", name, set.Count);
                        lastEx = new InvalidDataException($"{name} cok kucuk ({set.Count})");
                        break;
                    }
                    return set;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    _logger.LogWarning(ex, "Blocklist URL basarisiz ({Name}) deneme {Attempt}: {Url}", name, attempt, url);
                    // Network, I/O and timeout errors are retried after 2 or 4 seconds on attempts
                    // 1 and 2. Any other exception, or a third failure, moves on to the next URL.
                    if (ex is HttpRequestException or IOException or TaskCanceledException && attempt < 3)
                        await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct).ConfigureAwait(false);
                    else
                        break;
                }
            }
        }

        if (lastEx != null)
            _logger.LogWarning(lastEx, "Blocklist kaynak tamamen basarisiz: {Name}", name);
        // Reached only after every URL for this source has been exhausted.
        return null;
    }
}
