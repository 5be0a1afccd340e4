using System.Text.Json;
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Server.Data;

namespace MelroZo.WebFilter.Server.Services.Mining;

/// <summary>
/// PearlMinerCatalog paketlerinin sunucudaki arşivleri: GitHub'daki son sürüme bakar, arşivi
/// veri klasörüne (miners\{id}.zip + {id}.version) indirir; masalar arşivi sunucudan alır.
/// </summary>
public sealed class MinerLibraryService
{
    private readonly IHttpClientFactory _http;
    private readonly string _dir;

    public MinerLibraryService(IHttpClientFactory http, ServerDatabase db)
    {
        _http = http;
        _dir = Path.Combine(db.DataDir, "miners");
        Directory.CreateDirectory(_dir);
    }

    /// <summary>Sunucudaki arşiv (yoksa null).</summary>
    public string? ArchivePath(string id)
    {
        var pack = PearlMinerCatalog.Find(id);
        var path = pack is null ? null : Path.Combine(_dir, pack.Id + ".zip");
        return path != null && File.Exists(path) ? path : null;
    }

    public bool IsReady(string id) => ArchivePath(id) != null;

    /// <summary>Sunucudaki arşivin sürümü (yoksa null).</summary>
    private string? InstalledVersion(string id)
    {
        var path = Path.Combine(_dir, id + ".version");
        return ArchivePath(id) != null && File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    /// <summary>Her paket için GitHub'daki son sürüm; sunucuda yoksa ya da eskiyse Update=true. GitHub'a ulaşılamazsa hata atar.</summary>
    public async Task<List<MinerUpdateDto>> CheckUpdatesAsync(CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        var tasks = PearlMinerCatalog.Packages.Select(async p =>
        {
            var (version, _, _) = await LatestAsync(p, cts.Token);
            return new MinerUpdateDto { Id = p.Id, Name = p.Name.Trim() + " " + version, Update = InstalledVersion(p.Id) != version };
        });
        return (await Task.WhenAll(tasks)).ToList();
    }

    /// <summary>Son sürüm arşivini indirip kütüphaneye koyar; null = tamam, değilse Türkçe hata.</summary>
    public async Task<string?> InstallLatestAsync(string id, CancellationToken ct)
    {
        var pack = PearlMinerCatalog.Find(id);
        if (pack is null) return "Paket bulunamadı.";
        var part = Path.Combine(_dir, pack.Id + ".zip.part");
        try
        {
            var (version, url, size) = await LatestAsync(pack, ct);
            if (url is null) return pack.Name.Trim() + " için Windows arşivi bulunamadı.";
            using (var resp = await _http.CreateClient("miners").GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                await using var file = File.Create(part);
                await resp.Content.CopyToAsync(file, ct);
            }
            if (size > 0 && new FileInfo(part).Length != size) return pack.Name.Trim() + " arşivi eksik indi.";
            File.Move(part, Path.Combine(_dir, pack.Id + ".zip"), overwrite: true);
            await File.WriteAllTextAsync(Path.Combine(_dir, pack.Id + ".version"), version, ct);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or JsonException)
        {
            return pack.Name.Trim() + " indirilemedi: " + ex.Message;
        }
        finally
        {
            try { File.Delete(part); } catch { }
        }
    }

    /// <summary>GitHub API'de Repo'nun son sürümü: sürüm (baştaki v atılır), ZipMark'lı arşivin adresi ve boyutu.</summary>
    private async Task<(string Version, string? Url, long Size)> LatestAsync(MinerPackage pack, CancellationToken ct)
    {
        var client = _http.CreateClient("miners");
        using var resp = await client.GetAsync("https://api.github.com/repos/" + pack.Repo + "/releases/latest", ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var version = (doc.RootElement.GetProperty("tag_name").GetString() ?? "").Trim().TrimStart('v', 'V');
        foreach (var asset in doc.RootElement.GetProperty("assets").EnumerateArray())
        {
            var name = asset.GetProperty("name").GetString() ?? "";
            if (name.Contains(pack.ZipMark, StringComparison.OrdinalIgnoreCase))
                return (version, asset.GetProperty("browser_download_url").GetString(), asset.GetProperty("size").GetInt64());
        }
        return (version, null, 0);
    }
}
