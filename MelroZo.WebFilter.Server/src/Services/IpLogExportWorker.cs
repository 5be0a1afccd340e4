using Microsoft.Extensions.Hosting;
using MelroZo.WebFilter.Server.Data;

namespace MelroZo.WebFilter.Server.Services;

/// <summary>
/// Her gün iplog_export_hour:iplog_export_minute'te (sunucu saati) yeni IP kayıtlarını
/// iplog_export_path'e CSV + TXT yazar (otomatik dışa aktarma hep açık; GetSettings IpLogAutoExport=true), ardından log_retention_days'ten eski kayıtları siler.
/// O saat geçmişken başlarsa o günün işini hemen yapar.
/// </summary>
public sealed class IpLogExportWorker : BackgroundService
{
    private readonly ServerDatabase _db;
    private readonly ILogger<IpLogExportWorker> _logger;
    private DateTime _lastRunDay = DateTime.MinValue;

    public IpLogExportWorker(ServerDatabase db, ILogger<IpLogExportWorker> logger)
    {
        _db = db;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var s = _db.GetSettings();
                var now = DateTime.Now;
                var due = now.Date.AddHours(Math.Clamp(s.IpLogExportHour, 0, 23)).AddMinutes(Math.Clamp(s.IpLogExportMinute, 0, 59));
                if (_lastRunDay != now.Date && now >= due)
                {
                    _logger.LogInformation("IP log günlük dışa aktarma: {Path}", _db.ExportIpLogs());
                    if (s.LogRetentionDays > 0)
                        _db.PurgeOldLogs(s.LogRetentionDays);
                    _lastRunDay = now.Date;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "IP log dışa aktarma / temizlik");
            }

            try
            {
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
