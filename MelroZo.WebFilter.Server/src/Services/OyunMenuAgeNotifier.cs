/*
 * Sends a computer's age-group restriction from the server database to the OyunMenu backend, and
 * probes that backend's health endpoint. Both methods read the API base URL from stored settings
 * and trim spaces and trailing slashes. Both return the outcome as an (Ok, Detail) pair instead of
 * throwing. Each successful call is recorded in OyunMenuLinkState, so the panel's connection
 * status reflects the last contact.
 */
using System.Net.Http.Json;
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Server.Data;

namespace MelroZo.WebFilter.Server.Services;

/// <summary>
/// PC yaş grubu atamasını FilterServer üzerinden doğrudan OyunMenu backend'ine bildirir.
/// </summary>
public static class OyunMenuAgeNotifier
{
    /// <summary>
    /// One shared client serves every call, and the 5-second timeout sends an unreachable backend
    /// into the catch branch quickly.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    public static async Task<(bool Ok, string Detail)> NotifyAsync(ServerDatabase db, long computerId)
    {
        var pc = db.GetComputer(computerId);
        if (pc is null)
            return (false, "PC bulunamadı.");

        var settings = db.GetSettings();
        var baseUrl = (settings.OyunMenuApiUrl ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0)
            return (false, "OyunMenu API adresi boş (Ayarlar → OyunMenu).");

        // Hostname and DisplayName each fall back to the other when blank. A missing, zero or
        // negative AgeGroupBlockMin is sent as 0.
        var dto = new ComputerAgeRestrictionDto
        {
            ComputerId = pc.Id,
            MacAddress = pc.MacAddress,
            Hostname = string.IsNullOrWhiteSpace(pc.Hostname) ? pc.DisplayName : pc.Hostname,
            MachineGuid = pc.MachineGuid,
            DisplayName = string.IsNullOrWhiteSpace(pc.DisplayName) ? pc.Hostname : pc.DisplayName,
            AgeGroupBlockMin = pc.AgeGroupBlockMin is { } blockMin && blockMin > 0 ? pc.AgeGroupBlockMin : 0,
            Message = "Bu yaş grubu için yasaklanmıştır",
        };

        var url = baseUrl + "/api/webfilter/computer-age-restriction";
        try
        {
            using var resp = await Http.PostAsJsonAsync(url, dto).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                // Only the hostname is passed here. RecordPing ignores a null IP, so the last
                // stored remote IP is kept.
                OyunMenuLinkState.RecordPing(dto.Hostname, null);
                return (true, "OyunMenu bildirildi (" + baseUrl + ").");
            }

            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The response body is shortened by Trim so the detail line stays readable.
            return (false, $"OyunMenu yanıt vermedi ({(int)resp.StatusCode}) → {baseUrl}. {Trim(body)}");
        }
        catch (Exception ex)
        {
            return (false, "OyunMenu'ye ulaşılamadı → " + baseUrl + ". " + ex.Message);
        }
    }

    /// <summary>Sunucudan OyunMenu API'sine erişimi test eder (health endpoint).</summary>
    public static async Task<(bool Ok, string Detail)> ProbeAsync(ServerDatabase db)
    {
        var settings = db.GetSettings();
        var baseUrl = (settings.OyunMenuApiUrl ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0)
            return (false, "OyunMenu API adresi boş.");
        try
        {
            using var resp = await Http.GetAsync(baseUrl + "/api/shell/health").ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                OyunMenuLinkState.RecordPing(null, null);
                return (true, "OyunMenu bağlı → " + baseUrl);
            }
            return (false, $"OyunMenu yanıt vermedi ({(int)resp.StatusCode}) → {baseUrl}");
        }
        catch (Exception ex)
        {
            return (false, "OyunMenu'ye ulaşılamadı → " + baseUrl + ". " + ex.Message);
        }
    }

    /// <summary>
    /// Returns an empty string for null or blank input. Otherwise it trims the text and keeps the
    /// first 120 characters plus an ellipsis, so a 300-character error body becomes 121 characters.
    /// </summary>
    private static string Trim(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = s.Trim();
        return s.Length <= 120 ? s : s[..120] + "…";
    }
}
