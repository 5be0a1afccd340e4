/*
 * Decides whether this server's license is active by polling a local OyunMenu service over HTTP.
 * It also has a cloud subscription path that sends the credentials held in the cached file, and it
 * keeps the outcome both in memory and in license.json under the database's data directory. All
 * mutable state sits behind one lock object: network calls run outside the lock, and their results
 * are written back inside it before SaveUnlocked persists the cached status fields. Callers
 * refresh through CheckAsync or ClearManualAsync and read the outcome through IsActive and
 * GetStatus. After a failed refresh, ApplyNetworkFailure keeps a previously active result alive
 * for up to OfflineGraceHours before marking it inactive.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using MelroZo.WebFilter.Contracts;
using MelroZo.WebFilter.Server.Data;

namespace MelroZo.WebFilter.Server.Services;

public sealed class LicenseService
{
    private readonly string _path;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ServerDatabase _db;
    private readonly ILogger<LicenseService> _logger;
    /// <summary>
    /// Guards every field below and the contents of _file. Methods with the Unlocked suffix are
    /// called either while holding this lock or from the constructor.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// In-memory copy of license.json. Load replaces it and SaveUnlocked writes it back together
    /// with the _lastOk fields.
    /// </summary>
    private LicenseFile _file = new();
    /// <summary>
    /// UTC time of the last check that got an answer, active or not. Null makes
    /// ComputeActiveUnlocked return false and disables the 30-minute skip in CheckAsync.
    /// </summary>
    private DateTime? _lastOkUtc;
    /// <summary>
    /// Together with the fields up to _lastOkPlanName, this is the last known result; SaveUnlocked
    /// mirrors these into the Cached properties of the file.
    /// </summary>
    private bool _lastOkActive;
    private int _lastOkDays;
    private string _lastOkStatus = "no_subscription";
    private string? _lastOkPlan;
    private string? _lastOkPlanName;
    private string? _lastError;
    /// <summary>
    /// Set only by ApplyNetworkFailure when a failed refresh falls inside the grace window, and
    /// cleared by every successful result. While it is set, IsActive also depends on the age of
    /// _lastOkUtc.
    /// </summary>
    private bool _usingGrace;
    /// <summary>
    /// Either "OyunMenu" or "Arşiv". The value "Arşiv" without stored credentials makes
    /// ComputeActiveUnlocked return false.
    /// </summary>
    private string _licenseSource = "OyunMenu";
    /// <summary>
    /// Starting value only; CheckOyunMenuAsync overwrites it from the settings, and Load overwrites
    /// it from an OyunMenu-like ApiBaseUrl.
    /// </summary>
    private string _oyunMenuUrl = "http://127.0.0.1:8980";
    private bool _oyunMenuReachable;

    /// <summary>Ağ yokken çevrimdışı tolerans süresi (saat).</summary>
    public const int OfflineGraceHours = 72;
    /// <summary>
    /// Cloud base used when the file holds no ApiBaseUrl. Load also writes it over an ApiBaseUrl
    /// that it moves into _oyunMenuUrl.
    /// </summary>
    private const string DefaultCloudApi = "http://203.0.113.10/api/";

    /// <summary>
    /// The cloud API uses snake_case, so remaining_days binds to RemainingDays.
    /// </summary>
    private static readonly JsonSerializerOptions CloudJsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Used for OyunMenu responses and for reading license.json. With no naming policy, property
    /// names match case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions OmJsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Creates the data directory if needed and loads license.json synchronously; Load logs read
    /// errors instead of throwing.
    /// </summary>
    public LicenseService(
        IHttpClientFactory httpFactory,
        ServerDatabase db,
        ILogger<LicenseService> logger)
    {
        _httpFactory = httpFactory;
        _db = db;
        _logger = logger;
        var dir = db.DataDir;
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "license.json");
        Load();
    }

    public bool IsActive
    {
        get
        {
            // The lock makes the age check and the flags it reads one consistent snapshot.
            lock (_gate)
                return ComputeActiveUnlocked();
        }
    }

    /// <summary>
    /// Both the username and the password must be non-blank; either one alone does not count as
    /// configured.
    /// </summary>
    private bool ManualConfiguredUnlocked() =>
        !string.IsNullOrWhiteSpace(_file.Username) &&
        !string.IsNullOrWhiteSpace(_file.Password);

    /// <summary>
    /// Checks in order: a recorded answer, then not being a credential-less "Arşiv" source, then an
    /// active result. Outside grace, that result counts as active. In grace it counts only while
    /// the last answer is at most 72 hours old; for example, 50 hours gives true and 80 hours gives
    /// false.
    /// </summary>
    private bool ComputeActiveUnlocked()
    {
        if (_lastOkUtc == null)
            return false;
        if (!ManualConfiguredUnlocked() && _licenseSource == "Arşiv")
            return false;
        if (!_lastOkActive)
            return false;
        if (!_usingGrace)
            return true;
        return (DateTime.UtcNow - _lastOkUtc.Value).TotalHours <= OfflineGraceHours;
    }

    public LicenseStatusDto GetStatus()
    {
        // Builds the whole DTO under one lock so every field comes from the same state.
        lock (_gate)
        {
            var active = ComputeActiveUnlocked();
            // A blank cached usage text is shown as "Limitsiz".
            var usage = string.IsNullOrWhiteSpace(_file.UsageText) ? "Limitsiz" : _file.UsageText!;
            var manual = ManualConfiguredUnlocked();
            return new LicenseStatusDto
            {
                Configured = manual || !string.IsNullOrWhiteSpace(_oyunMenuUrl),
                Active = active,
                IsExpired = !active,
                Status = _lastOkStatus,
                StatusText = FormatStatusText(active, _lastOkStatus, _lastOkDays, _usingGrace && active, usage),
                RemainingDays = Math.Max(0, _lastOkDays),
                SubscriptionName = _lastOkPlanName,
                SubscriptionType = _lastOkPlan,
                CafeName = _file.CafeName,
                CafeOwner = _file.CafeOwner,
                CafeAddress = _file.CafeAddress,
                Email = _file.Email,
                Phone = _file.Phone,
                CertificateNo = _file.CertificateNo,
                IssueDate = _file.IssueDate,
                StartDate = _file.StartDate,
                EndDate = _file.EndDate,
                UsageText = usage,
                DownloadLimited = _file.DownloadLimited,
                ApiBaseUrl = string.IsNullOrWhiteSpace(_file.ApiBaseUrl) ? DefaultCloudApi : _file.ApiBaseUrl!,
                Username = _file.Username ?? "",
                PasswordSet = !string.IsNullOrEmpty(_file.Password),
                LastCheckUtc = _lastOkUtc,
                LastError = _lastError,
                UsingOfflineGrace = _usingGrace && active,
                LicenseSource = _licenseSource,
                OyunMenuApiUrl = _oyunMenuUrl,
                OyunMenuReachable = _oyunMenuReachable,
            };
        }
    }

    /// <summary>Eski panel uyumu: manuel bilgiler kaydedilmez; yerel OyunMenu lisansı kullanılır.</summary>
    public async Task<LicenseStatusDto> SaveAndCheckAsync(LicenseCredentialsDto creds, CancellationToken ct = default)
    {
        // The credentials argument is not read. The call clears any stored credentials and
        // refreshes from OyunMenu.
        return await ClearManualAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Panel kullanıcı adı / şifre ile lisans girmez.</summary>
    public async Task<LicenseStatusDto> ClearManualAsync(CancellationToken ct = default)
    {
        // The lock is released before awaiting because await is not allowed inside a lock block.
        // The cleared credentials are persisted before the network call.
        lock (_gate)
        {
            _file.Username = "";
            _file.Password = "";
            _licenseSource = "OyunMenu";
            _lastError = null;
            SaveUnlocked();
        }

        await CheckOyunMenuAsync(ct).ConfigureAwait(false);
        // Read after the refresh, so it reflects whatever CheckOyunMenuAsync stored, or the
        // failure state it applied.
        return GetStatus();
    }

    /// <summary>
    /// When credentials or an "Arşiv" source remain, they are wiped together with the last answer,
    /// so OyunMenu becomes the only source. Otherwise an unforced call is skipped while the last
    /// answer is younger than 30 minutes: at 20 minutes it returns without any request, and at 31
    /// minutes it refreshes. The wipe path sets _lastOkUtc to null, so it always refreshes.
    /// </summary>
    public async Task CheckAsync(bool force = false, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var manual = ManualConfiguredUnlocked() || _licenseSource == "Arşiv";
            if (manual)
            {
                _file.Username = "";
                _file.Password = "";
                _licenseSource = "OyunMenu";
                _lastOkActive = false;
                _lastOkUtc = null;
                _usingGrace = false;
                SaveUnlocked();
            }
            else if (!force && _lastOkUtc.HasValue && (DateTime.UtcNow - _lastOkUtc.Value).TotalMinutes < 30)
            {
                return;
            }
        }

        // Runs outside the lock; CheckOyunMenuAsync takes the lock itself for each write.
        await CheckOyunMenuAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the credentials and base URL under the lock, calls the subscription status endpoint
    /// with credential headers, and stores the mapped result. It then calls EnrichFromProfileAsync.
    /// Without credentials it records an inactive "Arşiv" state and sends no request.
    /// </summary>
    private async Task CheckCloudAsync(bool force, CancellationToken ct)
    {
        string baseUrl;
        string user;
        string pass;

        lock (_gate)
        {
            if (!ManualConfiguredUnlocked())
            {
                _lastOkStatus = "no_subscription";
                _lastOkActive = false;
                _lastOkDays = 0;
                _lastError = "Lisans ID / şifre girilmemiş";
                _usingGrace = false;
                _licenseSource = "Arşiv";
                return;
            }

            // Same 30-minute throttle as CheckAsync unless force is set.
            if (!force && _lastOkUtc.HasValue && (DateTime.UtcNow - _lastOkUtc.Value).TotalMinutes < 30)
                return;

            baseUrl = NormalizeCloudBase(_file.ApiBaseUrl);
            user = _file.Username!;
            pass = _file.Password!;
            _licenseSource = "Arşiv";
        }

        try
        {
            var client = _httpFactory.CreateClient("license");
            using var req = new HttpRequestMessage(
                HttpMethod.Get,
                Combine(baseUrl, "profile/subscription/status/"));
            req.Headers.TryAddWithoutValidation("X-Username", user);
            req.Headers.TryAddWithoutValidation("X-Password", pass);

            // HTTP and JSON errors below fall to the catch, which routes them through
            // ApplyNetworkFailure like a non-success status.
            using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // Trim caps the response body at 200 characters so the stored error stays short.
                ApplyNetworkFailure($"API HTTP {(int)resp.StatusCode}: {Trim(raw)}");
                return;
            }

            var dto = JsonSerializer.Deserialize<SubscriptionApiResponse>(raw, CloudJsonOpts);
            if (dto == null)
            {
                ApplyNetworkFailure("API yanıtı okunamadı");
                return;
            }

            // A negative remaining day count from the API is treated as zero.
            var remaining = Math.Max(0, dto.RemainingDays);
            var status = string.IsNullOrWhiteSpace(dto.Status) ? "no_subscription" : dto.Status!;
            var downloadLimited = dto.DownloadLimited;
            // Active needs a subscription, a false is_expired flag, at least one day left, and a
            // status of active or expiring_soon. For example, status "expiring_soon" with 3 days
            // gives true, while status "active" with 0 days gives false.
            var active = dto.HasSubscription && !dto.IsExpired && remaining > 0
                && status is "active" or "expiring_soon";
            if (status is "expired" or "no_subscription")
                active = false;

            // StartDate arrives as a string and is parsed by ParseApiDate; an unparseable value
            // leaves the cached start date alone.
            DateTime? issue = ParseApiDate(dto.StartDate);

            string? err = null;
            if (!active)
                err = status == "expired" ? "Abonelik süresi dolmuş" : "Aktif abonelik yok";

            lock (_gate)
            {
                _licenseSource = "Arşiv";
                // Any parsed answer counts as a completed check, even an inactive one, so it
                // stamps the time and ends grace.
                _lastOkUtc = DateTime.UtcNow;
                _lastOkActive = active;
                _lastOkDays = remaining;
                _lastOkStatus = status;
                _lastOkPlan = dto.SubscriptionType;
                _lastOkPlanName = dto.SubscriptionName;
                _lastError = err;
                _usingGrace = false;
                _file.DownloadLimited = downloadLimited;
                _file.UsageText = downloadLimited ? "Limitli" : "Limitsiz";
                if (issue.HasValue)
                    _file.StartDate = issue;
                // IssueDate is set once, to today's local date, and kept on later checks.
                if (_file.IssueDate == null)
                    _file.IssueDate = DateTime.Now.Date;
                // Without a certificate number, one is derived from the digits of the username.
                if (string.IsNullOrWhiteSpace(_file.CertificateNo))
                    _file.CertificateNo = BuildCertificateNo(_file.Username);
                SaveUnlocked();
            }

            // Runs after the lock is released. Its failures are only logged at debug level and
            // leave the status already saved unchanged.
            await EnrichFromProfileAsync(client, baseUrl, user, pass, remaining, ct).ConfigureAwait(false);

            _logger.LogInformation("Lisans (Arşiv): active={Active} days={Days} status={Status}",
                active, remaining, status);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Arşiv lisans API erişilemedi");
            ApplyNetworkFailure(ex.Message);
        }
    }

    /// <summary>
    /// Fills the certificate and contact fields from the profile endpoint. A non-success status,
    /// unreadable JSON or any exception leaves the cached values as they were.
    /// </summary>
    private async Task EnrichFromProfileAsync(
        HttpClient client,
        string baseUrl,
        string user,
        string pass,
        int remaining,
        CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Get,
                Combine(baseUrl, "profile/"));
            req.Headers.TryAddWithoutValidation("X-Username", user);
            req.Headers.TryAddWithoutValidation("X-Password", pass);

            using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogDebug("Profil API {Code} — sertifika alanları önbellekten", (int)resp.StatusCode);
                return;
            }

            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var p = JsonSerializer.Deserialize<ProfileApiResponse>(raw, CloudJsonOpts);
            if (p == null)
                return;

            // Prefers FullName; otherwise joins the non-blank parts of Name and Surname with a
            // space, so Name "Ali" with no Surname gives "Ali".
            var owner = !string.IsNullOrWhiteSpace(p.FullName)
                ? p.FullName!.Trim()
                : string.Join(' ', new[] { p.Name, p.Surname }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();

            var startDate = ParseApiDate(p.SubscriptionStartDate);
            var endDate = ParseApiDate(p.SubscriptionEndDate);
            // Without an end date, one is derived from the start date plus the remaining days; a
            // start with 30 days left gives an end 30 days after the start date.
            if (endDate == null && startDate != null && remaining > 0)
                endDate = startDate.Value.Date.AddDays(remaining);

            lock (_gate)
            {
                // Only non-blank profile values overwrite the cache, so a field the API leaves
                // empty keeps its stored value.
                if (!string.IsNullOrWhiteSpace(p.CafeName))
                    _file.CafeName = p.CafeName!.Trim();
                if (!string.IsNullOrWhiteSpace(owner))
                    _file.CafeOwner = owner;
                if (!string.IsNullOrWhiteSpace(p.Address))
                    _file.CafeAddress = p.Address!.Trim();
                // EmailAddress wins over UserEmail; FirstNonEmpty returns the first non-blank one,
                // trimmed.
                if (!string.IsNullOrWhiteSpace(p.EmailAddress) || !string.IsNullOrWhiteSpace(p.UserEmail))
                    _file.Email = FirstNonEmpty(p.EmailAddress, p.UserEmail)!;
                if (!string.IsNullOrWhiteSpace(p.PhoneNumber))
                    _file.Phone = p.PhoneNumber!.Trim();
                if (startDate != null)
                    _file.StartDate = startDate;
                if (endDate != null)
                    _file.EndDate = endDate;

                // A positive profile id always replaces the certificate number. Otherwise an
                // existing number is kept, or one is built from the username.
                if (p.Id is > 0)
                    _file.CertificateNo = $"VIP-WF-{p.Id}";
                else if (string.IsNullOrWhiteSpace(_file.CertificateNo))
                    _file.CertificateNo = BuildCertificateNo(_file.Username);

                // DownloadLimited changes only when the profile actually sends it, because the
                // property is nullable.
                if (p.DownloadLimited != null)
                {
                    _file.DownloadLimited = p.DownloadLimited.Value;
                    _file.UsageText = p.DownloadLimited.Value ? "Limitli" : "Limitsiz";
                }

                if (_file.IssueDate == null)
                    _file.IssueDate = (_file.StartDate ?? DateTime.Now).Date;

                if (!string.IsNullOrWhiteSpace(p.Subscription))
                {
                    _lastOkPlan = p.Subscription;
                    // Known plan codes get a display name, and unknown codes are shown unchanged.
                    _lastOkPlanName = p.Subscription switch
                    {
                        "standard" => "Standart Plan",
                        "archive" => "Arşiv Plan",
                        _ => p.Subscription,
                    };
                }

                // A non-negative profile day count overrides the one taken from the status
                // endpoint.
                if (p.RemainingDays is >= 0)
                    _lastOkDays = p.RemainingDays.Value;

                SaveUnlocked();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Profil zenginleştirme atlandı");
        }
    }

    /// <summary>
    /// Reads the base URL from the settings, trimmed and without a trailing slash, and falls back
    /// to loopback port 8980. It tries the bootstrap endpoint first, which can supply license,
    /// profile and cafe name together. If that yields no license, it falls back to the plain
    /// license endpoint. Failures on the fallback or outside it mark OyunMenu unreachable and go
    /// through ApplyNetworkFailure.
    /// </summary>
    private async Task CheckOyunMenuAsync(CancellationToken ct)
    {
        var settings = _db.GetSettings();
        var baseUrl = (settings.OyunMenuApiUrl ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl))
            baseUrl = "http://127.0.0.1:8980";

        lock (_gate)
        {
            // Recorded before any request, so GetStatus shows the URL being used even when the
            // request fails.
            _oyunMenuUrl = baseUrl;
            _licenseSource = "OyunMenu";
        }

        try
        {
            var client = _httpFactory.CreateClient("license");
            OmLicenseDto? license = null;
            OmProfileDto? profile = null;
            string? cafeFallback = null;

            try
            {
                // A non-success bootstrap reply or any exception here is ignored, and control
                // falls through to the license endpoint.
                using var bootResp = await client.GetAsync($"{baseUrl}/api/shell/cloud/bootstrap", ct)
                    .ConfigureAwait(false);
                if (bootResp.IsSuccessStatusCode)
                {
                    var bootRaw = await bootResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    var boot = JsonSerializer.Deserialize<OmBootstrapDto>(bootRaw, OmJsonOpts);
                    if (boot != null)
                    {
                        license = boot.License;
                        profile = boot.Profile;
                        cafeFallback = boot.CafeName;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "OyunMenu bootstrap atlandı");
            }

            // On this path profile stays null, so ApplyOyunMenuResult works from license fields
            // alone.
            if (license == null)
            {
                using var req = new HttpRequestMessage(
                    HttpMethod.Get,
                    $"{baseUrl}/api/shell/license");
                using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
                var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    ApplyNetworkFailure($"OyunMenu HTTP {(int)resp.StatusCode}: {Trim(raw)}");
                    lock (_gate)
                        _oyunMenuReachable = false;
                    return;
                }

                license = JsonSerializer.Deserialize<OmLicenseDto>(raw, OmJsonOpts);
                if (license == null)
                {
                    ApplyNetworkFailure("OyunMenu lisans yanıtı okunamadı");
                    lock (_gate)
                        _oyunMenuReachable = false;
                    return;
                }
            }

            // Reached only with a non-null license; any exception it throws, including from
            // saving, lands in the outer catch.
            ApplyOyunMenuResult(license, profile, cafeFallback, baseUrl);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OyunMenu lisans API erişilemedi");
            ApplyNetworkFailure(ex.Message);
            lock (_gate)
                _oyunMenuReachable = false;
        }
    }

    /// <summary>
    /// Turns an OyunMenu license, and optionally a profile, into days, status, the active flag and
    /// an error text. It fills the cached certificate fields and stores everything under the lock
    /// as a successful check. Stored credentials are always wiped here.
    /// </summary>
    private void ApplyOyunMenuResult(OmLicenseDto license, OmProfileDto? profile, string? cafeFallback, string baseUrl)
    {
        // ResolveRemainingDays takes the larger positive value of the two sources; a negative
        // result is clamped to zero.
        var days = ResolveRemainingDays(license, profile);
        if (days < 0)
            days = 0;

        // Status must be computed first because ComputeActiveFromOm rejects several status values.
        var status = NormalizeOmStatus(profile?.SubscriptionStatus, days, license);
        var active = ComputeActiveFromOm(license, profile, days, status);

        string? err = null;
        if (!active)
        {
            // Error priority: the server's own message, then missing authentication, then device
            // validation, then expiry, then a generic missing subscription.
            if (!string.IsNullOrWhiteSpace(license.Message))
                err = license.Message.Trim();
            else if (!license.IsAuthenticated)
                err = "OyunMenu'de Arşiv hesabı girilmemiş";
            else if (!license.IsDeviceValid)
                err = "OyunMenu donanım doğrulaması başarısız";
            else if (status == "expired")
                err = "Abonelik süresi dolmuş";
            else
                err = "Aktif abonelik yok";
        }

        // Cafe name priority: the profile, then the license, then the bootstrap top-level value.
        var cafe = FirstNonEmpty(
            profile?.CafeName,
            license.CafeName,
            cafeFallback);
        var owner = !string.IsNullOrWhiteSpace(profile?.FullName)
            ? profile!.FullName!.Trim()
            : string.Join(' ', new[] { profile?.Name, profile?.Surname }
                .Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
        // A blank owner becomes null so the existing cached owner is kept.
        if (string.IsNullOrWhiteSpace(owner))
            owner = null;

        var startDate = profile?.SubscriptionStartDate;
        var endDate = profile?.SubscriptionEndDate;

        // Derives a missing end date from the start date plus the remaining days, as in
        // EnrichFromProfileAsync.
        if (endDate == null && startDate != null && days > 0)
            endDate = startDate.Value.Date.AddDays(days);

        // When no days are known but an end date exists, days are recounted from today's local
        // date. An end 10 days ahead gives 10 and turns "expired" into "active"; 5 days ahead
        // gives "expiring_soon". Active is then recomputed. A status such as "cancelled" is kept,
        // so active stays false.
        if (days <= 0 && endDate != null)
        {
            var computed = (int)Math.Ceiling((endDate.Value.Date - DateTime.Now.Date).TotalDays);
            days = Math.Max(0, computed);
            if (days > 0 && (status == "expired" || status == "no_subscription"))
                status = days <= 7 ? "expiring_soon" : "active";
            if (days > 0)
                active = ComputeActiveFromOm(license, profile, days, status);
        }

        // Without a profile this is false and overwrites the cached value on every check, unlike
        // the cloud path.
        var downloadLimited = profile?.DownloadLimited ?? false;
        var plan = profile?.Subscription;
        // Null or empty plan codes give no display name; unknown codes are shown unchanged.
        var planName = plan switch
        {
            "standard" => "Standart Plan",
            "archive" => "Arşiv Plan",
            "premium" => "Premium Plan",
            "enterprise" => "Kurumsal Plan",
            null or "" => null,
            _ => plan,
        };

        lock (_gate)
        {
            _oyunMenuUrl = baseUrl;
            // Reaching here means OyunMenu answered, so it is marked reachable and grace ends.
            _oyunMenuReachable = true;
            _licenseSource = "OyunMenu";
            _lastOkUtc = DateTime.UtcNow;
            _lastOkActive = active;
            _lastOkDays = days;
            _lastOkStatus = status;
            _lastOkPlan = plan;
            _lastOkPlanName = planName;
            _lastError = err;
            _usingGrace = false;

            if (!string.IsNullOrWhiteSpace(cafe))
                _file.CafeName = cafe;
            if (!string.IsNullOrWhiteSpace(owner))
                _file.CafeOwner = owner;
            if (!string.IsNullOrWhiteSpace(profile?.Address))
                _file.CafeAddress = profile.Address.Trim();
            var email = FirstNonEmpty(profile?.EmailAddress, profile?.UserEmail);
            if (!string.IsNullOrWhiteSpace(email))
                _file.Email = email;
            if (!string.IsNullOrWhiteSpace(profile?.PhoneNumber))
                _file.Phone = profile.PhoneNumber.Trim();
            if (startDate != null)
                _file.StartDate = startDate;
            if (endDate != null)
                _file.EndDate = endDate;
            _file.DownloadLimited = downloadLimited;
            _file.UsageText = downloadLimited ? "Limitli" : "Limitsiz";
            if (_file.IssueDate == null)
                _file.IssueDate = (_file.StartDate ?? DateTime.Now).Date;
            // The certificate seed is the cafe name, then the profile username, then "om";
            // BuildCertificateNo keeps only its digits or falls back to a hash.
            if (string.IsNullOrWhiteSpace(_file.CertificateNo))
                _file.CertificateNo = BuildCertificateNo(cafe ?? profile?.Username ?? "om");

            // Cleared on every OyunMenu result so ManualConfiguredUnlocked stays false afterwards.
            _file.Username = "";
            _file.Password = "";
            SaveUnlocked();
        }

        _logger.LogInformation(
            "Lisans (OyunMenu): active={Active} days={Days} status={Status} auth={Auth} device={Device}",
            active, days, status, license.IsAuthenticated, license.IsDeviceValid);
    }

    /// <summary>
    /// Negative inputs count as zero. If both are positive the larger wins: license 5 and profile
    /// 12 give 12, license 5 and profile 0 give 5, and both negative give 0.
    /// </summary>
    private static int ResolveRemainingDays(OmLicenseDto license, OmProfileDto? profile)
    {
        var fromLicense = Math.Max(0, license.RemainingDays);
        var fromProfile = profile?.RemainingDays ?? 0;
        if (fromProfile < 0)
            fromProfile = 0;

        if (fromProfile > 0 && fromLicense > 0)
            return Math.Max(fromProfile, fromLicense);
        if (fromProfile > 0)
            return fromProfile;
        return fromLicense;
    }

    /// <summary>
    /// Authentication and device validity are required first. A licensed subscription with days
    /// left is active. Otherwise a non-blank profile status decides through the normalized status.
    /// Otherwise any remaining days make it active. For example, a licensed subscription with 0
    /// days and profile status "active" gives true, but without a profile status it gives false.
    /// </summary>
    private static bool ComputeActiveFromOm(OmLicenseDto license, OmProfileDto? profile, int days, string status)
    {
        if (!license.IsAuthenticated || !license.IsDeviceValid)
            return false;

        if (days <= 0 && !license.IsSubscriptionActive)
            return false;

        if (status is "expired" or "no_subscription" or "cancelled" or "suspended" or "inactive")
            return false;

        if (license.IsSubscriptionActive && days > 0)
            return true;

        var profileStatus = profile?.SubscriptionStatus;
        if (profileStatus != null && !string.IsNullOrWhiteSpace(profileStatus))
            return status is "active" or "expiring_soon";

        return days > 0;
    }

    /// <summary>
    /// Authentication and device failures override everything. A recognised profile status is
    /// passed through after trimming and lowercasing, so "ACTIVE " becomes "active". Otherwise the
    /// status comes from the days with a 7-day threshold: 5 days gives "expiring_soon", 0 gives
    /// "expired" and 30 gives "active".
    /// </summary>
    private static string NormalizeOmStatus(string? profileStatus, int days, OmLicenseDto license)
    {
        if (!license.IsAuthenticated)
            return "no_subscription";
        if (!license.IsDeviceValid)
            return "inactive";

        var s = (profileStatus ?? "").Trim().ToLowerInvariant();
        if (s is "active" or "expiring_soon" or "expired" or "cancelled" or "suspended" or "inactive" or "no_subscription")
            return s;

        if (license.IsSubscriptionActive && days > 0)
            return days <= 7 ? "expiring_soon" : "active";

        if (days <= 0)
            return "expired";
        if (days <= 7)
            return "expiring_soon";
        return "active";
    }

    /// <summary>
    /// Always records the error. If the last answer was active and at most 72 hours old, it enters
    /// grace and changes nothing else, so 10 hours after an active answer grace begins. Otherwise
    /// it clears grace and marks the result inactive. SaveUnlocked is not called here, so these
    /// changes stay in memory until the next save.
    /// </summary>
    private void ApplyNetworkFailure(string error)
    {
        lock (_gate)
        {
            _lastError = error;
            if (_lastOkUtc != null && _lastOkActive && (DateTime.UtcNow - _lastOkUtc.Value).TotalHours <= OfflineGraceHours)
            {
                _usingGrace = true;
                return;
            }

            _usingGrace = false;
            if (_lastOkUtc == null || !_lastOkActive || (DateTime.UtcNow - _lastOkUtc.Value).TotalHours > OfflineGraceHours)
            {
                _lastOkActive = false;
                // Only an answer older than the grace window turns the status into "expired"; for
                // example, 80 hours after an active answer. An inactive answer keeps its own
                // status.
                if (_lastOkUtc != null && (DateTime.UtcNow - _lastOkUtc.Value).TotalHours > OfflineGraceHours)
                    _lastOkStatus = "expired";
            }
        }
    }

    /// <summary>
    /// Branches are checked in order, with grace first. Callers already pass grace only when
    /// active. Inactive states map known status codes to fixed texts and anything else to "Pasif".
    /// </summary>
    private static string FormatStatusText(bool active, string status, int days, bool grace, string usage)
    {
        if (grace && active)
            return $"Aktif (çevrimdışı tolerans) · {usage} · {days} gün";
        if (active && status == "expiring_soon")
            return $"Aktif · {usage} · {days} gün kaldı (yakında bitiyor)";
        if (active)
            return $"Aktif · {usage} · {days} gün kaldı";
        return status switch
        {
            "expired" => "Süresi dolmuş",
            "no_subscription" => "Abonelik yok / tanımlanmadı",
            "inactive" => "Donanım / hesap pasif",
            _ => "Pasif",
        };
    }

    /// <summary>
    /// Restores the cached result and source from license.json. A file that still holds credentials
    /// or an "Arşiv" source has them wiped along with the last answer, so the service starts
    /// inactive until OyunMenu answers. Any exception is logged and the defaults remain.
    /// </summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
                return;
            var f = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(_path), OmJsonOpts);
            if (f == null)
                return;
            _file = f;
            _lastOkUtc = f.LastCheckUtc;
            _lastOkActive = f.CachedActive;
            _lastOkDays = f.CachedRemainingDays;
            _lastOkStatus = f.CachedStatus ?? "no_subscription";
            _lastOkPlan = f.CachedPlan;
            _lastOkPlanName = f.CachedPlanName;
            if (!string.IsNullOrWhiteSpace(f.LicenseSource))
                _licenseSource = f.LicenseSource!;

            if (!string.IsNullOrWhiteSpace(_file.Username) ||
                !string.IsNullOrWhiteSpace(_file.Password) ||
                string.Equals(_licenseSource, "Arşiv", StringComparison.Ordinal))
            {
                _file.Username = "";
                _file.Password = "";
                _licenseSource = "OyunMenu";
                _lastOkActive = false;
                _lastOkUtc = null;
                _usingGrace = false;
                SaveUnlocked();
            }

            // An ApiBaseUrl containing ":8980" or "oyunmenu" is taken as the OyunMenu address and
            // the cloud base is reset; this change is written only by a later save.
            if (!string.IsNullOrWhiteSpace(f.ApiBaseUrl) &&
                (f.ApiBaseUrl!.Contains(":8980", StringComparison.Ordinal) ||
                f.ApiBaseUrl!.Contains("oyunmenu", StringComparison.OrdinalIgnoreCase)))
            {
                _oyunMenuUrl = f.ApiBaseUrl!.Trim().TrimEnd('/');
                _file.ApiBaseUrl = DefaultCloudApi;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "license.json okunamadı");
        }
    }

    /// <summary>
    /// Copies the in-memory result into the file object and rewrites the whole file as indented
    /// JSON. Property names are written as declared, which Load reads back case-insensitively. IO
    /// exceptions propagate to the caller.
    /// </summary>
    private void SaveUnlocked()
    {
        _file.LastCheckUtc = _lastOkUtc;
        _file.CachedActive = _lastOkActive;
        _file.CachedRemainingDays = _lastOkDays;
        _file.CachedStatus = _lastOkStatus;
        _file.CachedPlan = _lastOkPlan;
        _file.CachedPlanName = _lastOkPlanName;

        _file.LicenseSource = _licenseSource;

        var json = JsonSerializer.Serialize(_file, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_path, json);
    }

    /// <summary>
    /// A blank value falls back to DefaultCloudApi, and the result always ends with one slash.
    /// </summary>
    private static string NormalizeCloudBase(string? url)
    {
        var u = string.IsNullOrWhiteSpace(url) ? DefaultCloudApi : url.Trim();
        if (!u.EndsWith('/'))
            u += "/";
        return u;
    }

    /// <summary>
    /// Joins with exactly one slash, so "x/api/" and "/profile/" give "x/api/profile/".
    /// </summary>
    private static string Combine(string baseUrl, string rel) =>
        baseUrl.TrimEnd('/') + "/" + rel.TrimStart('/');

    /// <summary>
    /// Returns the first non-blank value trimmed, or null when all are blank or the list is empty.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        return null;
    }

    /// <summary>
    /// Keeps at most the first 200 characters of the text.
    /// </summary>
    private static string Trim(string s) => s.Length > 200 ? s[..200] : s;

    /// <summary>
    /// Keeps only the digits of the seed, so "cafe42x7" gives "VIP-WF-427". Without digits it uses
    /// the absolute string hash instead; on .NET that hash is randomized per process, so the number
    /// can differ between runs.
    /// </summary>
    private static string BuildCertificateNo(string? seed)
    {
        var digits = new string((seed ?? "").Where(char.IsDigit).ToArray());
        if (string.IsNullOrEmpty(digits))
            digits = Math.Abs((seed ?? "0").GetHashCode()).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return "VIP-WF-" + digits;
    }

    /// <summary>
    /// Tries an invariant round-trip parse first, which keeps an ISO offset's kind, then the
    /// Turkish culture's formats. It returns null when both fail or the input is blank.
    /// </summary>
    private static DateTime? ParseApiDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var d))
            return d;
        if (DateTime.TryParse(value, new System.Globalization.CultureInfo("tr-TR"),
                System.Globalization.DateTimeStyles.None, out d))
            return d;
        return null;
    }

    /// <summary>
    /// Shape of license.json. The Cached properties and LicenseSource hold copies of the _lastOk
    /// fields and _licenseSource.
    /// </summary>
    private sealed class LicenseFile
    {
        public string ApiBaseUrl { get; set; } = DefaultCloudApi;
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string? CafeName { get; set; }
        public string? CafeOwner { get; set; }
        public string? CafeAddress { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public string? CertificateNo { get; set; }
        public DateTime? IssueDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string UsageText { get; set; } = "Limitsiz";
        public bool DownloadLimited { get; set; }
        public DateTime? LastCheckUtc { get; set; }
        public bool CachedActive { get; set; }
        public int CachedRemainingDays { get; set; }
        public string? CachedStatus { get; set; }
        public string? CachedPlan { get; set; }
        public string? CachedPlanName { get; set; }
        public string? LicenseSource { get; set; }
    }

    /// <summary>
    /// Subscription status reply from the cloud API, bound through snake_case names; dates stay
    /// strings for ParseApiDate.
    /// </summary>
    private sealed class SubscriptionApiResponse
    {
        public bool HasSubscription { get; set; }
        public string? SubscriptionType { get; set; }
        public string? SubscriptionName { get; set; }
        public int RemainingDays { get; set; }
        public string? Status { get; set; }
        public bool IsExpired { get; set; }
        public string? CafeName { get; set; }
        public string? StartDate { get; set; }
        public bool DownloadLimited { get; set; }
    }

    /// <summary>
    /// Cloud profile reply; the nullable members let EnrichFromProfileAsync tell a missing value
    /// from zero or false.
    /// </summary>
    private sealed class ProfileApiResponse
    {
        public long? Id { get; set; }
        public string? Name { get; set; }
        public string? Surname { get; set; }
        public string? FullName { get; set; }
        public string? EmailAddress { get; set; }
        public string? UserEmail { get; set; }
        public string? PhoneNumber { get; set; }
        public string? CafeName { get; set; }
        public string? Address { get; set; }
        public string? Subscription { get; set; }
        public string? SubscriptionStartDate { get; set; }
        public string? SubscriptionEndDate { get; set; }
        public int? RemainingDays { get; set; }
        public bool? DownloadLimited { get; set; }
    }

    /// <summary>
    /// OyunMenu bootstrap reply; a missing License makes CheckOyunMenuAsync call the separate
    /// license endpoint.
    /// </summary>
    private sealed class OmBootstrapDto
    {
        public OmLicenseDto? License { get; set; }
        public OmProfileDto? Profile { get; set; }
        public string? CafeName { get; set; }
    }

    /// <summary>
    /// OyunMenu license reply; missing booleans default to false, which NormalizeOmStatus and
    /// ComputeActiveFromOm treat as not authenticated or not valid.
    /// </summary>
    private sealed class OmLicenseDto
    {
        public bool IsAuthenticated { get; set; }
        public bool IsDeviceValid { get; set; }
        public bool IsSubscriptionActive { get; set; }
        public int RemainingDays { get; set; }
        public string? CafeName { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// OyunMenu profile. RemainingDays and DownloadLimited are not nullable, so missing values read
    /// as 0 and false, and dates are bound directly by the serializer.
    /// </summary>
    private sealed class OmProfileDto
    {
        public string? Username { get; set; }
        public string? UserEmail { get; set; }
        public string? EmailAddress { get; set; }
        public string? PhoneNumber { get; set; }
        public string? FullName { get; set; }
        public string? Name { get; set; }
        public string? Surname { get; set; }
        public string? CafeName { get; set; }
        public string? Address { get; set; }
        public string? Subscription { get; set; }
        public string? SubscriptionStatus { get; set; }
        public int RemainingDays { get; set; }
        public bool DownloadLimited { get; set; }
        public DateTime? SubscriptionStartDate { get; set; }
        public DateTime? SubscriptionEndDate { get; set; }
    }
}
