using System.Text.Json;
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Core;
using MelroZo.WebFilter.Core.Data;
using MelroZo.WebFilter.Core.Engine;
using MelroZo.WebFilter.Core.Logging;
using MelroZo.WebFilter.Core.Rules;

// Kafe istemcisinin işi: sunucudan gelen politikayı uygula, paket motorunu hız sınırlarıyla çalıştır.
// WinDivert sürücüsü yerine stubs/WinDivert: paketleri WINDIVERT_CAPTURE verir, gönderilenleri WINDIVERT_SENDLOG yazar.
var policyPath = args.Length > 0 ? args[0] : "policy.json";
var policy = JsonSerializer.Deserialize<PolicyDto>(File.ReadAllText(policyPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

var db = new FilterDatabase(Path.Combine(Path.GetTempPath(), "melrozo-example", "filter.db"));
var rules = new RuleEngine();
var reloader = new RuleReloader(db, rules);
using var logs = new IpLogQueue(db);
PolicyApplier.Apply(db, rules, policy);

var snap = rules.Snapshot;
Console.WriteLine($"Kurallar yüklendi: {snap.BlockedDomains.Count} engelli alan adı, {snap.AllowedDomains.Count} izinli alan adı, {snap.Keywords.Count} anahtar kelime");
Console.WriteLine($"Hız sınırı: yükleme {snap.Settings.UploadLimitBps} B/sn, indirme {snap.Settings.DownloadLimitBps} B/sn (0 = sınırsız)");

var capture = Environment.GetEnvironmentVariable("WINDIVERT_CAPTURE");
var sendLog = Environment.GetEnvironmentVariable("WINDIVERT_SENDLOG");
if (capture is null || sendLog is null)
{
    Console.WriteLine("WINDIVERT_CAPTURE ve WINDIVERT_SENDLOG ayarlanmalı.");
    return 1;
}
int expected = File.ReadLines(capture).Count(l => l.StartsWith("out ") || l.StartsWith("in "));
File.Delete(sendLog);

using (var engine = new FilterEngine(db, rules, reloader, logs))
{
    engine.Start();
    var until = DateTime.UtcNow.AddSeconds(15);
    while (DateTime.UtcNow < until && (!File.Exists(sendLog) || File.ReadLines(sendLog).Count() < expected))
        Thread.Sleep(50);
    engine.Stop();
}

// Satır: "<gönderim ns> <out|in> <uzunluk> <bekleme ns>"
var sent = File.ReadLines(sendLog).Select(l => l.Split(' ')).ToList();
Console.WriteLine($"Yakalanan {expected} paketten {sent.Count} tanesi gönderildi:");
foreach (var f in sent)
{
    var heldMs = long.Parse(f[3]) / 1_000_000;
    var state = heldMs < 20 ? "hemen geçti" : $"{heldMs} ms bekletildi, sonra bırakıldı";
    Console.WriteLine($"  {(f[1] == "out" ? "giden" : "gelen"),-5} {f[2],5} B  {state}");
}
return 0;
