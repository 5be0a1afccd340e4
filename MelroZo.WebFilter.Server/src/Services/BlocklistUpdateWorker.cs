/*
 * Runs a background loop that starts fifteen seconds after startup and then repeats hourly. Each
 * cycle asks BlocklistPackService to refresh the list when at least one category is enabled and
 * the file is missing or older than six hours. An error in one cycle is logged and the loop
 * continues; stopping the host ends it during either delay.
 */
using Microsoft.Extensions.Hosting;
using MelroZo.WebFilter.Server.Data;

namespace MelroZo.WebFilter.Server.Services;

/// <summary>Her saat kontrol eder; 6 saat guncellence indirir.</summary>
public sealed class BlocklistUpdateWorker : BackgroundService
{
    private readonly BlocklistPackService _packs;
    private readonly ServerDatabase _db;
    private readonly ILogger<BlocklistUpdateWorker> _logger;

    public BlocklistUpdateWorker(
        BlocklistPackService packs,
        ServerDatabase db,
        ILogger<BlocklistUpdateWorker> logger)
    {
        _packs = packs;
        _db = db;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var s = _db.GetSettings();
                if (BlocklistPackService.AnyPackEnabled(
                        s.BlocklistSocialEnabled, s.BlocklistGamblingEnabled))
                {
                    // A missing or empty file forces the update and bypasses the age check in
                    // UpdateIfDueAsync. Otherwise the six-hour check is repeated there.
                    var due = !_packs.HasPackFile
                                || BlocklistPackService.IsDue(s.BlocklistSocialUpdatedUtc);
                    if (due)
                        await _packs.UpdateIfDueAsync(stoppingToken, force: !_packs.HasPackFile).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps one failed cycle, including a cancellation during download,
                // from ending the worker. On shutdown, the while condition or the delay then ends
                // the loop.
                _logger.LogWarning(ex, "Blocklist guncelleme dongusu");
            }

            try
            {
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
