/*
 * Runs a background loop that waits 8 seconds, then forces a license check every 6 hours until the
 * host stops. A failed check is logged as a warning and the loop keeps going.
 */
using MelroZo.WebFilter.Server.Data;

namespace MelroZo.WebFilter.Server.Services;

public sealed class LicenseCheckWorker : BackgroundService
{
    private readonly LicenseService _license;
    private readonly ILogger<LicenseCheckWorker> _logger;

    public LicenseCheckWorker(LicenseService license, ILogger<LicenseCheckWorker> logger)
    {
        _license = license;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // If cancellation arrives during this first wait, the worker ends before any check
            // runs.
            await Task.Delay(TimeSpan.FromSeconds(8), stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _license.CheckAsync(force: true, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Lisans periyodik kontrol");
            }

            try
            {
                // A cancelled delay breaks the loop instead of throwing, so shutdown ends the
                // worker quietly.
                await Task.Delay(TimeSpan.FromHours(6), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
