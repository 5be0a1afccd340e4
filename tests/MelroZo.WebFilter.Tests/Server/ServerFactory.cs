using System.Net;
using System.Net.Http.Json;
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Server.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace MelroZo.WebFilter.Tests.Server;

/// <summary>The real server Program over a temp data folder (the DataDir setting).</summary>
public sealed class ServerFactory : WebApplicationFactory<Program>
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("melrozo-server-").FullName;

    public ServerDatabase Db => Services.GetRequiredService<ServerDatabase>();

    /// <summary>Proxy for outside servers (GitHub, blocklist mirrors, pools): by default a closed loopback port; loopback itself goes direct.</summary>
    public string Proxy { get; init; } = "http://127.0.0.1:9";

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("DataDir", DataDir)
        .ConfigureServices(s => s.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() =>
            new HttpClientHandler { Proxy = new WebProxy(Proxy, BypassOnLocal: true), UseProxy = true })));

    public async Task<RegisterResponse> RegisterAsync(HttpClient client, string mac, string guid)
    {
        var resp = await client.PostAsJsonAsync("/api/v1/register", new RegisterRequest { MachineGuid = guid, Hostname = "MASA-" + guid, MacAddress = mac });
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<RegisterResponse>())!;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(DataDir, true); } catch { }
    }
}
