/*
 * Handles proxy CONNECT requests for a web filter. Each connection is either tunnelled as raw
 * bytes, or its TLS is terminated with a leaf certificate from getLeafCert so the HTTP/1.1 request
 * can be read and a block page served when needed. Host and URL checks go to the pack and keyword
 * stores. For requests that look like HTML page loads, it opens its own TLS connection to the
 * origin, buffers up to 64 KiB of the response, decompresses it and searches it for keywords
 * before passing it on. A four-slot semaphore limits how many connections are in that inspection
 * phase at once.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MelroZo.WebFilter.Core.Blocklists;
using MelroZo.WebFilter.Core.Logging;
using MelroZo.WebFilter.Core.State;

namespace MelroZo.WebFilter.Core.BlockPage;

/// <summary>HTTPS içerik denetimi: TLS sonlandırma ardından yanıt gövdesinde kelime arama.</summary>
public static class HttpsContentInspector
{
    /// <summary>
    /// Caps the response body buffered for scanning, the decompressed output, the header text
    /// decoded while looking for the header end, and the default body limit of
    /// ReadHttpMessageAsync.
    /// </summary>
    public const int MaxScanBytes = 64 * 1024;
    /// <summary>
    /// Up to four connections may be terminating TLS and inspecting at once; others wait in
    /// WaitAsync. The slot is released as soon as a connection's verdict is known, so long relays
    /// do not hold it.
    /// </summary>
    private static readonly SemaphoreSlim MitmGate = new(4, 4);
    /// <summary>
    /// Idle limit for relayed traffic; PumpBothAsync and CopyAsync keep restarting it on each
    /// transfer.
    /// </summary>
    private static readonly TimeSpan IdleCutoff = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Reply to the CONNECT request. Writing it first is what makes the client begin its TLS
    /// handshake (or raw tunnel traffic) on the same socket.
    /// </summary>
    private static readonly byte[] ConnectEstablished = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\nProxy-Agent: MelroZo\r\n\r\n");

    public static async Task HandleConnectAsync(NetworkStream clientStream, string host, int port,
        Func<string, X509Certificate2> getLeafCert, BlockPageContext ctx, CancellationToken ct)
    {
        // A missing or non-positive port defaults to HTTPS port 443.
        port = port <= 0 ? 443 : port;

        // Bypass listeleri (proxy engel sayfasını üretmez, tünüle)
        if (KeywordBlockStore.IsInspectBypassHost(host))
        {
            // Bypass hosts are never decrypted; bytes are copied both ways unchanged.
            await BlindTunnelAsync(clientStream, host, port, ct).ConfigureAwait(false);
            return;
        }

        // KAPALI modda bile CONNECT'ta engel sayfası göstermek için TLS MITM yap
        if (!KeywordBlockStore.HttpsInspectEnabled)
        {
            // Engel kararı paket + glossary eşleşmesinden
            string urlGuess = "https://" + host + "/";
            var packEarly = PackBlocklistStore.TryDescribe(host);
            var classifiedEarly = KeywordBlockStore.ClassifyUrlHit(host, urlGuess);

            // HVCI: engel yoksa CPU-pahalı TLS MITM atlanır, tünel ile geçirilir
            if (!packEarly.HasValue && !classifiedEarly.HasValue && KeywordBlockStore.HvciPassthroughProxy)
            {
                // The allow is logged before tunnelling, using the guessed root URL.
                BlockEventLog.ReportAllow(host, urlGuess, port);
                await BlindTunnelAsync(clientStream, host, port, ct).ConfigureAwait(false);
                return;
            }

            // From here the client is answered with a block page over TLS, so the handshake is
            // needed before anything can be shown. No origin connection is made and the semaphore
            // is not taken.
            await clientStream.WriteAsync(ConnectEstablished, ct).ConfigureAwait(false);

            using var clientSsl = new SslStream(clientStream, leaveInnerStreamOpen: false);
            // The certificate is issued for the SNI name, or for the CONNECT host if the client
            // sent none.
            await AuthenticateAsServerAsync(clientSsl, host, getLeafCert, ct).ConfigureAwait(false);

            // Engel sayfası gönder
            var pack = packEarly ?? PackBlocklistStore.TryDescribe(host);
            // Pack rules take priority over keyword classification; the page carries the pack's
            // rule and category.
            if (pack.HasValue)
            {
                await SendBlockedPageAsync(clientSsl, ctx, host, pack.Value.Rule, pack.Value.Category, urlGuess, ct).ConfigureAwait(false);
                return;
            }

            // When the early lookup found nothing, the store is queried again before the generic
            // page is chosen.
            var classified = classifiedEarly ?? KeywordBlockStore.ClassifyUrlHit(host, urlGuess);
            if (classified.HasValue)
            {
                await SendBlockedPageAsync(clientSsl, ctx, host, classified.Value.Description, classified.Value.Hit, urlGuess, ct).ConfigureAwait(false);
                return;
            }

            // Paket veya glossary'de yok: site engeli olarak göster
            await SendBlockedPageAsync(clientSsl, ctx, host, "site:" + host, "site", urlGuess, ct).ConfigureAwait(false);
            return;
        }

        // AÇIK modda HVCI pass-through - sadece gerçek engel varsa MITM yap
        if (KeywordBlockStore.HttpsInspectEnabled && KeywordBlockStore.HvciPassthroughProxy)
        {
            // With inspection on and passthrough set, a host with no pack or keyword hit skips
            // decryption entirely. Only hosts with a host-level hit continue to full inspection
            // below.
            string connectUrlPre = "https://" + host + "/";
            var packPre = PackBlocklistStore.TryDescribe(host);
            var classPre = KeywordBlockStore.ClassifyUrlHit(host, connectUrlPre);
            if (!packPre.HasValue && !classPre.HasValue)
            {
                BlockEventLog.ReportAllow(host, connectUrlPre, port);
                await BlindTunnelAsync(clientStream, host, port, ct).ConfigureAwait(false);
                return;
            }
        }

        // Waits for one of the four inspection slots; cancellation of ct ends the wait with an
        // exception before any slot is held.
        await MitmGate.WaitAsync(ct).ConfigureAwait(false);

        // gateHeld is shared by the callback and the finally block, so the slot is released
        // exactly once, whichever runs first.
        var gateHeld = true;

        try
        {
            // MitmConnectAsync calls this callback as soon as it has a verdict, freeing the slot
            // while it keeps relaying data.
            await MitmConnectAsync(clientStream, host, port, getLeafCert, ctx, ct, () =>
            {
                if (!gateHeld) return;
                gateHeld = false;
                try { MitmGate.Release(); } catch { }
            }).ConfigureAwait(false);
        }
        catch { }
        finally
        {
            // Covers paths where the callback never ran, such as a failed handshake, an empty
            // request or an exception.
            if (gateHeld) { gateHeld = false; try { MitmGate.Release(); } catch { } }
        }
    }

    /// <summary>
    /// Terminates the client's TLS, reads one request, and checks the host and URL. Non-page
    /// requests are piped to the origin. For page loads it fetches the response, scans a bounded
    /// prefix of the body, and then sends either the block page or the original response.
    /// releaseGate must be called once a verdict is reached; the caller's finally covers every
    /// other exit.
    /// </summary>
    private static async Task MitmConnectAsync(
        NetworkStream clientStream,
        string host,
        int port,
        Func<string, X509Certificate2> getLeafCert,
        BlockPageContext ctx,
        CancellationToken ct,
        Action releaseGate)
    {
        await clientStream.WriteAsync(ConnectEstablished, ct).ConfigureAwait(false);

        var clientSsl = new SslStream(clientStream, leaveInnerStreamOpen: false);
        try
        {
            await AuthenticateAsServerAsync(clientSsl, host, getLeafCert, ct).ConfigureAwait(false);

            // Reads only the request head, plus any body bytes that arrived with it, waiting at
            // most 1.5 s between reads. An empty result means the client sent nothing in time, so
            // the connection is dropped.
            var reqRaw = await ReadHttpMessageAsync(clientSsl, ct, includeBody: false, idleMs: 1500).ConfigureAwait(false);
            if (reqRaw.Length == 0)
                return;

            // Only the first 8192 bytes are decoded to find the request line. For example, "GET
            // /a?q=1 HTTP/1.1" yields method GET and path "/a?q=1"; if fewer than two tokens are
            // found, GET and "/" are kept.
            var reqText = Encoding.ASCII.GetString(reqRaw, 0, Math.Min(reqRaw.Length, 8192));
            var path = "/";
            var method = "GET";
            var firstLine = reqText.Split('\n')[0].Trim().Split(' ');
            if (firstLine.Length >= 2)
            {
                method = firstLine[0];
                path = firstLine[1];
            }

            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var u = new Uri(path);
                    host = string.IsNullOrWhiteSpace(u.Host) ? host : u.Host;
                    path = u.PathAndQuery;
                }
                catch { }
            }

            var fullUrl = "https://" + host + path;
            string pathRaw;
            // The decoded path lets encoded keywords match. For example, "/s?q=bad%20word+here"
            // becomes "/s?q=bad word here". Invalid escapes fall back to the raw path.
            try { pathRaw = Uri.UnescapeDataString(path.Replace('+', ' ')); }
            catch { pathRaw = path; }

            var pack = PackBlocklistStore.TryDescribe(host);
            if (pack.HasValue)
            {
                releaseGate();
                await SendBlockedPageAsync(clientSsl, ctx, host, pack.Value.Rule, pack.Value.Category, fullUrl, ct).ConfigureAwait(false);
                return;
            }

            // Three forms are tried in order: full URL, raw path, then decoded path. The first hit
            // wins.
            var classified = KeywordBlockStore.ClassifyUrlHit(host, fullUrl)
                ?? KeywordBlockStore.ClassifyUrlHit(host, path)
                ?? KeywordBlockStore.ClassifyUrlHit(host, pathRaw);
            if (classified.HasValue)
            {
                releaseGate();
                await SendBlockedPageAsync(clientSsl, ctx, host, classified.Value.Description, classified.Value.Hit, fullUrl, ct).ConfigureAwait(false);
                return;
            }

            // Requests judged not to be page loads are not scanned: the already-read request is
            // replayed to the origin and traffic is relayed as is.
            if (!IsLikelyHtmlNavigation(reqText, method, path))
            {
                releaseGate();
                await PipeMitmAsync(clientSsl, host, port, reqRaw, ct).ConfigureAwait(false);
                return;
            }

            // Asks the origin for an uncompressed body, so in most cases the bytes can be scanned
            // without decompressing. TryDecompressLimited still handles servers that compress
            // anyway.
            reqRaw = ForceIdentityAcceptEncoding(reqRaw);

            using var remote = new TcpClient();
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Connecting to the origin is limited to six seconds on top of the caller's token.
            connectCts.CancelAfter(TimeSpan.FromSeconds(6));
            await remote.ConnectAsync(host, port, connectCts.Token).ConfigureAwait(false);
            remote.NoDelay = true;
            var remoteSsl = new SslStream(remote.GetStream(), leaveInnerStreamOpen: false);
            try
            {
                await AuthenticateAsClientAsync(remoteSsl, host, ct).ConfigureAwait(false);
                await remoteSsl.WriteAsync(reqRaw, ct).ConfigureAwait(false);
                await remoteSsl.FlushAsync(ct).ConfigureAwait(false);

                // Buffers the response head. Any body bytes read along with it come back
                // separately so they can be forwarded or scanned.
                var (headerBytes, headerText, bodyAlready) = await ReadHeadersAsync(remoteSsl, ct).ConfigureAwait(false);
                // Origin sent nothing readable; the slot is freed and the client connection closes
                // without a response.
                if (headerBytes.Length == 0)
                {
                    releaseGate();
                    return;
                }

                // Responses that are not HTML, XHTML or plain text are passed on unscanned: head,
                // early body bytes, then a live relay.
                if (!IsScannableContent(headerText))
                {
                    releaseGate();
                    await clientSsl.WriteAsync(headerBytes, ct).ConfigureAwait(false);
                    if (bodyAlready.Length > 0)
                        await clientSsl.WriteAsync(bodyAlready, ct).ConfigureAwait(false);
                    await clientSsl.FlushAsync(ct).ConfigureAwait(false);
                    await PumpBothAsync(clientSsl, remoteSsl, ct).ConfigureAwait(false);
                    return;
                }

                var contentLength = ParseContentLength(headerText);
                var isChunked = headerText.Contains("transfer-encoding: chunked", StringComparison.OrdinalIgnoreCase);
                var encoding = ParseContentEncoding(headerText);

                // Reads at most 64 KiB of body, or less when Content-Length is smaller; only this
                // prefix is scanned.
                var body = await ReadBodyAsync(remoteSsl, bodyAlready, contentLength, isChunked, MaxScanBytes, ct).ConfigureAwait(false);

                var scanBytes = TryDecompressLimited(body, encoding);
                var matched = KeywordBlockStore.MatchInText(DecodeBodyForScan(scanBytes));
                // The verdict is known here, so the slot is freed before writing to the client.
                releaseGate();

                if (matched is not null)
                {
                    // The buffered origin response is discarded and the client gets the block page
                    // instead.
                    await SendBlockAsync(clientSsl, ctx, host, matched, fullUrl, ct).ConfigureAwait(false);
                    return;
                }

                // The buffered head and body are forwarded unchanged, including any compression
                // the origin applied.
                await clientSsl.WriteAsync(headerBytes, ct).ConfigureAwait(false);
                if (body.Length > 0)
                    await clientSsl.WriteAsync(body, ct).ConfigureAwait(false);
                await clientSsl.FlushAsync(ct).ConfigureAwait(false);

                // More bytes remain when the length is unknown, only partly read, or the body is
                // chunked. For example, Content-Length 100000 with 65536 read relays the rest
                // live. HEAD responses have no body to relay. Otherwise the method returns and
                // both TLS streams are disposed, ending the connection.
                if (contentLength < 0 || body.Length < contentLength || isChunked)
                {
                    if (!string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase))
                        await PumpBothAsync(clientSsl, remoteSsl, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                remoteSsl.Dispose();
            }
        }
        finally
        {
            clientSsl.Dispose();
        }
    }

    /// <summary>
    /// Opens a TLS connection to the origin, replays the request bytes already read from the
    /// client, then relays both directions until one side ends or the idle cutoff expires.
    /// </summary>
    private static async Task PipeMitmAsync(SslStream clientSsl, string host, int port, byte[] reqRaw, CancellationToken ct)
    {
        using var remote = new TcpClient();
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connectCts.CancelAfter(TimeSpan.FromSeconds(6));
        await remote.ConnectAsync(host, port, connectCts.Token).ConfigureAwait(false);
        remote.NoDelay = true;
        var remoteSsl = new SslStream(remote.GetStream(), leaveInnerStreamOpen: false);
        try
        {
            await AuthenticateAsClientAsync(remoteSsl, host, ct).ConfigureAwait(false);
            await remoteSsl.WriteAsync(reqRaw, ct).ConfigureAwait(false);
            await remoteSsl.FlushAsync(ct).ConfigureAwait(false);
            await PumpBothAsync(clientSsl, remoteSsl, ct).ConfigureAwait(false);
        }
        finally
        {
            remoteSsl.Dispose();
        }
    }

    private static bool IsLikelyHtmlNavigation(string reqHeaders, string method, string path)
    {
        if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase))
            return false;

        // Lowercasing makes header matching case-insensitive, but each pattern still expects
        // exactly one space after the colon.
        var h = reqHeaders.ToLowerInvariant();
        if (h.Contains("sec-fetch-dest: document", StringComparison.Ordinal))
            return true;
        if (h.Contains("sec-fetch-dest: empty", StringComparison.Ordinal) ||
            h.Contains("sec-fetch-dest: script", StringComparison.Ordinal) ||
            h.Contains("sec-fetch-dest: style", StringComparison.Ordinal) ||
            h.Contains("sec-fetch-dest: image", StringComparison.Ordinal) ||
            h.Contains("sec-fetch-dest: font", StringComparison.Ordinal) ||
            h.Contains("sec-fetch-dest: video", StringComparison.Ordinal) ||
            h.Contains("sec-fetch-dest: audio", StringComparison.Ordinal) ||
            h.Contains("sec-fetch-dest: websocket", StringComparison.Ordinal))
            return false;

        foreach (var line in h.Split('\n'))
        {
            var trimmed = line.Trim();
            // "accept-encoding:" and "accept-language:" do not match this prefix, since the
            // character after "accept" differs.
            if (trimmed.StartsWith("accept:", StringComparison.Ordinal))
            {
                if (trimmed.Contains("text/html", StringComparison.Ordinal))
                    return true;
                return false;
            }
        }

        // The query string is dropped before checking extensions, so "/app.js?v=3" counts as
        // ".js".
        var p = path.Split('?')[0].ToLowerInvariant();
        if (p.EndsWith(".js") || p.EndsWith(".css") || p.EndsWith(".png") || p.EndsWith(".jpg") ||
            p.EndsWith(".jpeg") || p.EndsWith(".gif") || p.EndsWith(".webp") || p.EndsWith(".svg") ||
            p.EndsWith(".woff") || p.EndsWith(".woff2") || p.EndsWith(".ico") || p.EndsWith(".map"))
            return false;

        return true;
    }

    /// <summary>
    /// Rewrites the request head so that exactly one "Accept-Encoding: identity" line is present.
    /// The first Accept-Encoding line is replaced in place and later duplicates are dropped; if
    /// there was none, the line is added at the end of the head. Bytes after the blank line are
    /// kept. A request with no header terminator is returned unchanged.
    /// </summary>
    private static byte[] ForceIdentityAcceptEncoding(byte[] req)
    {
        var text = Encoding.ASCII.GetString(req);
        var headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (headerEnd < 0) return req;

        var headSection = text[..headerEnd];
        var tail = headerEnd + 4 < text.Length ? text[(headerEnd + 4)..] : "";

        var lines = headSection.Split("\r\n");
        var sb = new StringBuilder(headSection.Length + 40);
        var replaced = false;
        for (int i = 0; i < lines.Length; i++)
        {
            var ln = lines[i];
            // Empty entries are skipped, so the blank terminator line is written once, after the
            // loop.
            if (ln.Length == 0) continue;
            if (ln.StartsWith("Accept-Encoding:", StringComparison.OrdinalIgnoreCase))
            {
                if (!replaced) { sb.Append("Accept-Encoding: identity\r\n"); replaced = true; }
                continue;
            }
            sb.Append(ln).Append("\r\n");
        }
        if (!replaced) sb.Append("Accept-Encoding: identity\r\n");
        sb.Append("\r\n");
        if (tail.Length > 0) sb.Append(tail);
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Returns the value of the first Content-Encoding header, trimmed and lowercased, or "" if
    /// there is none. The 17 skipped characters are the length of "Content-Encoding:"; for example,
    /// "Content-Encoding: GZIP" gives "gzip".
    /// </summary>
    private static string ParseContentEncoding(string headers)
    {
        foreach (var line in headers.Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith("Content-Encoding:", StringComparison.OrdinalIgnoreCase))
                return t[17..].Trim().ToLowerInvariant();
        }
        return "";
    }

    /// <summary>
    /// Decompresses gzip, deflate or br bodies for scanning. Empty input, identity, unknown
    /// encodings and decompression errors all return the input bytes unchanged.
    /// </summary>
    private static byte[] TryDecompressLimited(byte[] body, string encoding)
    {
        if (body.Length == 0 || string.IsNullOrEmpty(encoding) || encoding == "identity") return body;
        try
        {
            using var src = new MemoryStream(body);
            System.IO.Stream? dec = encoding switch
            {
                "gzip" => new System.IO.Compression.GZipStream(src, System.IO.Compression.CompressionMode.Decompress),
                "deflate" => new System.IO.Compression.DeflateStream(src, System.IO.Compression.CompressionMode.Decompress),
                "br" => new System.IO.Compression.BrotliStream(src, System.IO.Compression.CompressionMode.Decompress),
                _ => null
            };
            if (dec is null) return body;
            using (dec)
            {
                var buf = new byte[8192];
                using var outMs = new MemoryStream();
                int r;
                // The limit is checked before each read, so the output can pass 64 KiB by up to
                // one 8192-byte buffer. For example, 65535 bytes plus one more full read gives
                // 73727 bytes.
                while (outMs.Length < MaxScanBytes && (r = dec.Read(buf, 0, buf.Length)) > 0)
                    outMs.Write(buf, 0, r);
                return outMs.ToArray();
            }
        }
        catch
        {
            return body;
        }
    }

    /// <summary>
    /// The 200 reply is sent before connecting to the origin. If the connection fails within six
    /// seconds, the method returns and the client's socket is left to the caller.
    /// </summary>
    private static async Task BlindTunnelAsync(NetworkStream clientStream, string host, int port, CancellationToken ct)
    {
        await clientStream.WriteAsync(ConnectEstablished, ct).ConfigureAwait(false);

        using var remote = new TcpClient();
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connectCts.CancelAfter(TimeSpan.FromSeconds(6));
        try { await remote.ConnectAsync(host, port, connectCts.Token).ConfigureAwait(false); }
        catch { return; }
        remote.NoDelay = true;
        await PumpBothAsync(clientStream, remote.GetStream(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Terminates the client's TLS using a certificate issued per requested name. Offering only
    /// HTTP/1.1 through ALPN keeps the decrypted traffic in the plain text format that the request
    /// and header parsers read.
    /// </summary>
    private static Task AuthenticateAsServerAsync(SslStream ssl, string host, Func<string, X509Certificate2> getLeafCert, CancellationToken ct)
    {
        var options = new SslServerAuthenticationOptions
        {
            ServerCertificateSelectionCallback = (_, name) => getLeafCert(string.IsNullOrWhiteSpace(name) ? host : name),
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            ApplicationProtocols = new List<SslApplicationProtocol> { SslApplicationProtocol.Http11 }
        };
        return ssl.AuthenticateAsServerAsync(options, ct);
    }

    /// <summary>
    /// TargetHost sets the SNI name and the name checked against the origin's certificate. No
    /// validation callback is given, so the default certificate validation applies.
    /// </summary>
    private static Task AuthenticateAsClientAsync(SslStream ssl, string host, CancellationToken ct)
    {
        var options = new SslClientAuthenticationOptions
        {
            TargetHost = host,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            ApplicationProtocols = new List<SslApplicationProtocol> { SslApplicationProtocol.Http11 }
        };
        return ssl.AuthenticateAsClientAsync(options, ct);
    }

    /// <summary>
    /// Keyword hits from body scans are reported with the reason "keyword:" plus the matched word
    /// and the match type "keyword".
    /// </summary>
    private static async Task SendBlockAsync(SslStream clientSsl, BlockPageContext ctx, string host, string keyword, string url, CancellationToken ct)
    {
        await SendBlockedPageAsync(clientSsl, ctx, host, "keyword:" + keyword, "keyword", url, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the block in ctx, logs it, then writes a complete HTTP response built from the same
    /// fields over the client's TLS stream. Callers return right after, and disposing the stream
    /// closes the connection.
    /// </summary>
    private static async Task SendBlockedPageAsync(SslStream clientSsl, BlockPageContext ctx, string host, string reason, string matchType, string url, CancellationToken ct)
    {
        ctx.Remember(host, reason, matchType, url);
        BlockEventLog.Report(host, reason, matchType, url);
        var res = BlockPageHtml.BuildHttpResponse(host, reason, matchType, url);
        await clientSsl.WriteAsync(res, ct).ConfigureAwait(false);
        await clientSsl.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A response with no Content-Type header counts as scannable.
    /// </summary>
    private static bool IsScannableContent(string headers)
    {
        var h = headers.ToLowerInvariant();
        return h.Contains("content-type: text/html", StringComparison.Ordinal) ||
               h.Contains("content-type: application/xhtml", StringComparison.Ordinal) ||
               h.Contains("content-type: text/plain", StringComparison.Ordinal) ||
               !h.Contains("content-type:", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the first Content-Length value that parses as an int, or -1. The 15 skipped
    /// characters are the length of "Content-Length:".
    /// </summary>
    private static int ParseContentLength(string headers)
    {
        foreach (var line in headers.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(trimmed[15..].Trim(), out var len))
                return len;
        }
        return -1;
    }

    /// <summary>
    /// The bytes are decoded as UTF-8 for keyword matching; Latin-1 is used only if that call
    /// throws.
    /// </summary>
    private static string DecodeBodyForScan(ReadOnlySpan<byte> body)
    {
        try
        {
            return Encoding.UTF8.GetString(body);
        }
        catch
        {
            return Encoding.Latin1.GetString(body);
        }
    }

    /// <summary>
    /// Reads until the CRLFCRLF terminator is found, with a fresh idle timeout for each read.
    /// Returns the head including the terminator, the head text without it, and any extra bytes
    /// already read. If the stream ends, stays idle, or passes 32 KiB with no terminator,
    /// everything read is returned as the head with no body bytes; if nothing arrived, all parts
    /// are empty.
    /// </summary>
    private static async Task<(byte[] Headers, string HeaderText, byte[] BodyAlready)> ReadHeadersAsync(
        Stream stream, CancellationToken ct, int idleMs = 2500)
    {
        using var ms = new MemoryStream();
        var buf = new byte[8192];
        while (!ct.IsCancellationRequested)
        {
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            idle.CancelAfter(idleMs);
            int n;
            try { n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), idle.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
            if (n <= 0) break;
            ms.Write(buf, 0, n);

            var data = ms.ToArray();
            var text = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, MaxScanBytes));
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0)
            {
                var headerEnd = end + 4;
                var headerText = text[..end];
                var bodyAlready = data.Length > headerEnd
                    ? data[headerEnd..] : Array.Empty<byte>();
                var headerBytes = new byte[headerEnd];
                Buffer.BlockCopy(data, 0, headerBytes, 0, headerEnd);
                return (headerBytes, headerText, bodyAlready);
            }

            if (data.Length > 32 * 1024) break;
        }

        var all = ms.ToArray();
        return (all, Encoding.ASCII.GetString(all), Array.Empty<byte>());
    }

    private static async Task<byte[]> ReadBodyAsync(Stream stream, byte[] already, int contentLength, bool isChunked, int maxBody, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        if (already.Length > 0) ms.Write(already, 0, already.Length);

        // A known length caps the target; for example, Content-Length 1000 gives 1000, while
        // 200000 is capped at maxBody. Bytes already buffered are kept even if they exceed the
        // target.
        var want = contentLength >= 0 ? Math.Min(contentLength, maxBody) : maxBody;
        var buf = new byte[8192];
        while (ms.Length < want && !ct.IsCancellationRequested)
        {
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // With a known length, the method waits up to 3 s between reads; with an unknown
            // length it stops after 0.8 s without data, since the end cannot be detected.
            idle.CancelAfter(contentLength >= 0 ? 3000 : 800);
            int n;
            try { n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), idle.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
            if (n <= 0) break;
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Reads one HTTP message head. Without includeBody, it returns the head plus whatever body
    /// bytes arrived with it, so nothing read is lost when the bytes are replayed to the origin.
    /// With includeBody, it also reads up to maxBody bytes of body and returns head and body
    /// joined.
    /// </summary>
    public static async Task<byte[]> ReadHttpMessageAsync(Stream stream, CancellationToken ct, bool includeBody, int maxBody = MaxScanBytes, int idleMs = 2000)
    {
        var (headers, headerText, bodyAlready) = await ReadHeadersAsync(stream, ct, idleMs).ConfigureAwait(false);
        if (headers.Length == 0) return Array.Empty<byte>();
        if (!includeBody) return bodyAlready.Length == 0 ? headers : [.. headers, .. bodyAlready];

        var contentLength = ParseContentLength(headerText);
        var isChunked = headerText.Contains("transfer-encoding: chunked", StringComparison.OrdinalIgnoreCase);

        var body = await ReadBodyAsync(stream, bodyAlready, contentLength, isChunked, maxBody, ct).ConfigureAwait(false);
        var full = new byte[headers.Length + body.Length];
        Buffer.BlockCopy(headers, 0, full, 0, headers.Length);
        if (body.Length > 0)
            Buffer.BlockCopy(body, 0, full, headers.Length, body.Length);
        return full;
    }

    /// <summary>
    /// Relays both directions under one shared cancellation source. When either direction ends,
    /// through end of stream, an error or idle expiry, the other is cancelled too, and their
    /// exceptions are ignored.
    /// </summary>
    private static async Task PumpBothAsync(Stream a, Stream b, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(IdleCutoff);
        var t1 = CopyAsync(a, b, linked);
        var t2 = CopyAsync(b, a, linked);
        await Task.WhenAny(t1, t2).ConfigureAwait(false);
        linked.Cancel();
        try { await Task.WhenAll(t1, t2).ConfigureAwait(false); } catch { }
    }

    // Her aktarımda süre yeniden başlar: tünel ancak iki dakika boşta kalınca kesilir.
    private static async Task CopyAsync(Stream from, Stream to, CancellationTokenSource idle)
    {
        var buf = new byte[16384];
        try
        {
            while (!idle.IsCancellationRequested)
            {
                int n = await from.ReadAsync(buf.AsMemory(0, buf.Length), idle.Token).ConfigureAwait(false);
                if (n <= 0) break;
                await to.WriteAsync(buf.AsMemory(0, n), idle.Token).ConfigureAwait(false);
                // The timer is shared, so traffic in either direction keeps both copy loops alive.
                idle.CancelAfter(IdleCutoff);
            }
        }
        catch { }
    }
}
