/*
 * Keeps an in-memory, process-wide record of when the OyunMenu link was last seen, with an
 * optional host and remote IP, and turns it into a status object for the panel. RecordPing writes
 * under a lock. GetStatus copies the values under the same lock, then works out the age,
 * connection flag and message outside it.
 */
namespace MelroZo.WebFilter.Server.Services;

/// <summary>
/// OyunMenu ↔ FilterServer bağlantı sağlığı (panel health/test ping).
/// </summary>
public static class OyunMenuLinkState
{
    private static readonly object Gate = new();
    private static DateTime? _lastSeenUtc;
    private static string? _host;
    private static string? _remoteIp;

    /// <summary>
    /// A ping counts as connected for 180 seconds: one from 179 s ago is connected, one from 181 s
    /// ago is not.
    /// </summary>
    public const int ConnectedWithinSeconds = 180;

    public static void RecordPing(string? host, string? remoteIp)
    {
        lock (Gate)
        {
            _lastSeenUtc = DateTime.UtcNow;
            // A blank host or IP leaves the earlier value in place, so such a ping only refreshes
            // the time.
            if (!string.IsNullOrWhiteSpace(host))
                _host = host.Trim();
            if (!string.IsNullOrWhiteSpace(remoteIp))
                _remoteIp = remoteIp.Trim();
        }
    }

    public static OyunMenuLinkStatusDto GetStatus(bool? connectedOverride = null, string? messageOverride = null)
    {
        DateTime? last;
        string? host;
        string? ip;
        lock (Gate)
        {
            last = _lastSeenUtc;
            host = _host;
            ip = _remoteIp;
        }

        // With no ping yet, the age is infinity and the comparison fails. A given override
        // replaces the computed flag, and a blank message override is ignored.
        var ageSec = last is null ? double.PositiveInfinity : (DateTime.UtcNow - last.Value).TotalSeconds;
        var connected = connectedOverride ?? (last is not null && ageSec <= ConnectedWithinSeconds);
        var message = messageOverride;
        if (string.IsNullOrWhiteSpace(message))
        {
            if (last is null)
                message = "OyunMenu henüz bağlanmadı.";
            else if (connected)
                message = "Bağlı · " + FormatAgo(ageSec);
            else
                message = "Bağlı değil · son görülme " + FormatAgo(ageSec);
        }

        return new OyunMenuLinkStatusDto
        {
            Connected = connected,
            LastSeenUtc = last,
            AgeSeconds = last is null ? null : (int)Math.Max(0, ageSec),
            Host = host ?? "",
            RemoteIp = ip ?? "",
            Message = message,
        };
    }

    /// <summary>
    /// Whole units are truncated: 3 s gives "şimdi", 45 s gives "45 sn önce", 150 s gives "2 dk
    /// önce", and 7500 s gives "2 sa önce".
    /// </summary>
    private static string FormatAgo(double ageSec)
    {
        if (ageSec < 5) return "şimdi";
        if (ageSec < 60) return $"{(int)ageSec} sn önce";
        if (ageSec < 3600) return $"{(int)(ageSec / 60)} dk önce";
        return $"{(int)(ageSec / 3600)} sa önce";
    }
}

public sealed class OyunMenuLinkStatusDto
{
    public string OyunMenuApiUrl { get; set; } = "";
    public bool Connected { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public int? AgeSeconds { get; set; }
    public string Host { get; set; } = "";
    public string RemoteIp { get; set; } = "";
    public string Message { get; set; } = "";
}
