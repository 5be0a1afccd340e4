using System.Net;
using MelroZo.WebFilter.Admin;

namespace MelroZo.WebFilter.Tests.Server;

/// <summary>A site or keyword change the server refuses must reach the Admin as an error, not as done.</summary>
public sealed class AdminClientErrorTests(AdminServer server) : IClassFixture<AdminServer>
{
    [Fact]
    public async Task Refused_site_and_keyword_changes_throw_with_the_status()
    {
        var api = server.Api;
        await api.AddTitleKeywordAsync("rulet", 1);
        var dup = await Assert.ThrowsAsync<HttpRequestException>(() => api.AddTitleKeywordAsync("Rulet", 2));
        Assert.Equal(HttpStatusCode.BadRequest, dup.StatusCode);

        // An address where no API answers: every change comes back 404.
        var wrong = new ServerApiClient(server.BaseUrl + "yok/");
        Func<Task>[] calls =
        [
            () => wrong.AddSiteAsync(true, "izinli.com"), () => wrong.DeleteSiteAsync(false, 1),
            () => wrong.AddKeywordAsync("kumar", 1), () => wrong.DeleteKeywordAsync(1),
            () => wrong.AddTitleKeywordAsync("casino", 1), () => wrong.DeleteTitleKeywordAsync(1),
        ];
        foreach (var call in calls)
            Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<HttpRequestException>(call)).StatusCode);
    }
}
