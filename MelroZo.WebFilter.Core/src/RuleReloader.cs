/*
 * Rebuilds the engine's rules from the database: it reads the settings, the enabled allowed and
 * blocked sites and the enabled keywords, then swaps them into the engine as one snapshot.
 * NoOpRuleReloader satisfies the same interface with a Reload that does nothing.
 */
using MelroZo.WebFilter.Core.Data;
using MelroZo.WebFilter.Core.Rules;

namespace MelroZo.WebFilter.Core;

public sealed class RuleReloader : IRuleReloader
{
    private readonly FilterDatabase _db;
    private readonly RuleEngine _engine;
    /// <summary>
    /// The lock belongs to each instance, so it only serializes reloads made through the same
    /// reloader object.
    /// </summary>
    private readonly object _gate = new();

    public RuleReloader(FilterDatabase db, RuleEngine engine)
    {
        _db = db;
        _engine = engine;
    }

    public void Reload()
    {
        lock (_gate)
        {
            var settings = _db.GetSettings();
            // Disabled rows are left out, so turning a site off in the database removes it from
            // the engine on the next reload.
            var allowedDomains = _db.GetSites(true).Where(s => s.Enabled).Select(s => s.Domain).ToList();
            var blockedDomains = _db.GetSites(false).Where(s => s.Enabled).Select(s => s.Domain).ToList();
            var keywords =
                _db.GetKeywords().Where(k => k.Enabled).Select(k => (k.Keyword, k.Weight))
                    .ToList();

            // Settings are copied field by field; log retention and KeywordBlockDefault are stored
            // but not carried into the engine.
            _engine.Replace(new RuleSnapshot
            {
                AllowedDomains = allowedDomains,
                BlockedDomains = blockedDomains,
                Keywords = keywords,
                BlockedIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                Settings = new AppSettingsSnapshot
                {
                    KeywordThreshold = settings.KeywordThreshold,
                    UploadLimitBps = settings.UploadLimitBps,
                    DownloadLimitBps = settings.DownloadLimitBps,
                    LimitActivationSeconds = settings.LimitActivationSeconds,
                    BlockQuicUdp443 = settings.BlockQuicUdp443,
                    EngineEnabled = settings.EngineEnabled,
                    ContentFilterEnabled = settings.ContentFilterEnabled,
                    ShowNotifications = settings.ShowNotifications
                }
            });
        }
    }
}

public sealed class NoOpRuleReloader : IRuleReloader
{
    public void Reload()
    {
    }
}
