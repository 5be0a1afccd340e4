using System.Net;
using System.Text;

namespace MelroZo.WebFilter.Core.State;

/// <summary>Engel sayfası: tam HTTP yanıtı (durum satırı + başlıklar + HTML gövde).</summary>
public static class BlockPageHtml
{
    public static byte[] BuildHttpResponse(string host, string reason, string matchType, string url)
    {
        var body = Encoding.UTF8.GetBytes(BuildHtml(host, reason, matchType, url));
        var head = "HTTP/1.1 403 Forbidden\r\n" +
                   "Content-Type: text/html; charset=utf-8\r\n" +
                   $"Content-Length: {body.Length}\r\n" +
                   "Cache-Control: no-store, no-cache, must-revalidate\r\n" +
                   "Connection: close\r\n\r\n";
        var headBytes = Encoding.ASCII.GetBytes(head);
        var res = new byte[headBytes.Length + body.Length];
        headBytes.CopyTo(res, 0);
        body.CopyTo(res, headBytes.Length);
        return res;
    }

    private static string BuildHtml(string host, string reason, string matchType, string url)
    {
        var why = matchType switch
        {
            "keyword" => "Adres veya sayfa içeriği engelli bir kelime içeriyor.",
            "pack" => "Site engel listesinde.",
            _ => "Bu site yönetici tarafından engellendi."
        };
        string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        return "<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>Erişim engellendi</title>" +
               "<style>body{font-family:Segoe UI,Arial,sans-serif;background:#f4f5f7;color:#222;text-align:center;padding-top:10vh}" +
               ".k{display:inline-block;background:#fff;border-radius:8px;padding:32px 48px;box-shadow:0 2px 12px #0002}" +
               "h1{color:#c0392b}small{color:#777;word-break:break-all}</style></head><body><div class=\"k\">" +
               "<h1>Erişim engellendi</h1>" +
               $"<p><b>{E(host)}</b></p><p>{E(why)}</p>" +
               $"<p><small>Neden: {E(reason)}</small></p><p><small>{E(url)}</small></p>" +
               "<p>MelroZo Web Filtre</p></div></body></html>";
    }
}
