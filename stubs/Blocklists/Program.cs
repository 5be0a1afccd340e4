// Stand-in for sbc.io, the plain-http host of the StevenBlack lists (an outside server, the last fallback of
// BlocklistPackService). The server reaches it as its http proxy (HTTP_PROXY=http://127.0.0.1:8981), so its
// GET http://sbc.io/hosts/alternates/{list}/hosts arrives here with that path. It holds no lists of its own:
// it answers with the file {list}/hosts under the folder given by --dir, and 404 when that file is absent.
// Start: dotnet run --project stubs/Blocklists -- --dir <folder> [--urls http://127.0.0.1:8981]
namespace MelroZo.WebFilter.Stubs.Blocklists;

public static class BlocklistsStub
{
    public static async Task Main(string[] args) => await Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:8981");
        var app = builder.Build();
        var dir = Path.GetFullPath(app.Configuration["dir"] ?? throw new ArgumentException("Liste klasörü gerekli: --dir <klasör>"));

        app.MapGet("/hosts/alternates/{list}/hosts", (string list) =>
        {
            var path = Path.Combine(dir, list, "hosts");
            return File.Exists(path) ? Results.File(path, "text/plain") : Results.NotFound();
        });
        return app;
    }
}
