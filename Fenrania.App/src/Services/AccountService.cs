using System.Text;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Fenrania.Core.Account;

namespace Fenrania.App.Services;

/// <summary>
/// App-wide Account truth. Owns the live session + resolved entitlement
/// snapshot, refreshes them (silent refresh before access-token expiry + on launch),
/// and is the single place the tier gates get a decision. Shells out to Fenrania.Core;
/// the GUI calls in here rather than touching Core directly.
///
/// THREADING: <see cref="Changed"/> fires on the UI thread. The refresh timer runs on
/// the thread pool, so session swaps happen under a lock, with a generation counter
/// guarding against a logout landing mid-refresh resurrecting the session.
/// </summary>
public sealed class AccountService
{
    // Fire ~2 min before access-token expiry (the access token is short-lived);
    // never sooner than 5 s out so an already-near-expiry token can't spin the timer.
    static readonly TimeSpan MinRefreshDelay = TimeSpan.FromSeconds(5);
    static readonly TimeSpan RefreshLeadTime = TimeSpan.FromMinutes(2);

    readonly PlatformConfig _cfg;
    readonly SupabaseAuthClient _auth;
    readonly EntitlementClient _entitlements;
    readonly SessionStore _sessionStore;
    // Raise changes on the UI thread. Null off the UI thread (tests).
    readonly DispatcherQueue? _ui = DispatcherQueue.GetForCurrentThread();

    Session? _session;
    string? _email;
    Timer? _refreshTimer;
    int _generation;                 // bumped by Logout() to invalidate an in-flight refresh
    readonly object _timerGate = new();   // guards _session/_refreshTimer/_generation across timer thread + UI thread

    public event Action? Changed;

    public AccountService(PlatformConfig cfg, SupabaseAuthClient auth, EntitlementClient entitlements, SessionStore sessionStore)
    {
        _cfg = cfg; _auth = auth; _entitlements = entitlements; _sessionStore = sessionStore;
    }

    /// <summary>The live entitlement snapshot — what every gate decision reads.</summary>
    public AccountStatus Status { get; private set; } = Anonymous();

    /// <summary>The single chokepoint for tier gating — combines the resolved
    /// snapshot with the user's concurrency-limit preference.</summary>
    public EntitlementGate Gate() => new(Status.Snapshot, enforce: _cfg.EnforceConcurrencyLimit);

    /// <summary>Current access token for authenticated requests (null when signed out).</summary>
    public string? AccessToken => _session?.AccessToken;

    /// <summary>True once a Supabase anon key has been baked into platform.json.</summary>
    public bool IsPlatformConfigured => _cfg.HasAnonKey;

    /// <summary>
    /// Not-configured shares the Network error kind, so callers can't tell it apart by kind alone.
    /// </summary>
    static AuthResult NotConfigured() => AuthResult.Fail(AuthErrorKind.Network,
        "Sign-in isn't configured on this device yet (missing Supabase key in platform.json).");

    /// <summary>
    /// Anonymous means Free caps, no snapshot source and no in-app purchase eligibility.
    /// </summary>
    static AccountStatus Anonymous() => new(AccountKind.Anonymous, null, null,
        new EntitlementSnapshot(EffectiveCaps.Free, EntitlementSource.None, null, InAppPurchaseEligible: false), null);

    void RaiseChanged()
    {
        if (_ui is null) { Changed?.Invoke(); return; }   // off the UI thread (tests): invoke directly
        _ui.TryEnqueue(() => Changed?.Invoke());          // marshal to the UI thread — listeners are UI-only
    }

    /// <summary>Step 1 of email-OTP sign-in: ask Supabase to email the 6-digit
    /// code. No session yet — pair with <see cref="VerifyEmailAsync"/>.</summary>
    public Task<AuthResult> SignInEmailAsync(string email)
    {
        if (!IsPlatformConfigured) return Task.FromResult(NotConfigured());
        return _auth.SendOtpAsync(email);
    }

    /// <summary>Step 2: verify the emailed code and establish the session.</summary>
    public async Task<AuthResult> VerifyEmailAsync(string email, string code)
    {
        if (!IsPlatformConfigured) return NotConfigured();
        try
        {
            var r = await _auth.VerifyOtpAsync(email, code);
            // A successful result is relied on to carry a non-null Session.
            if (r.Succeeded) await OnSignedInAsync(r.Session!, email);
            return r;
        }
        catch (Exception ex) { return AuthResult.Fail(AuthErrorKind.Network, ex.Message); }
    }

    /// <summary>Browser-OAuth sign-in (Discord / Google) via the system browser + a
    /// loopback redirect, with PKCE. Steam is a different flow, see
    /// <see cref="SignInSteamAsync"/>.</summary>
    public async Task<AuthResult> SignInProviderAsync(string provider)
    {
        if (!IsPlatformConfigured) return NotConfigured();
        try
        {
            var pkce = PkceCodes.Create();
            // The 32-hex-char state is checked by the listener and by the comparison below, tying
            // the callback to this flow.
            var state = Guid.NewGuid().ToString("N");
            // One five-minute limit covers the whole browser round trip; both waiters share it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            // Start the listener BEFORE opening the browser — the OAuth provider can
            // bounce within seconds and we'd miss the bind window otherwise.
            var listener = new LoopbackListener(_cfg.LoopbackPort);
            var codeTask = listener.WaitForCodeAsync(timeout.Token, state);
            // One OAuth provider per flow. The in-app WebView intercepts the loopback
            // redirect and surfaces its code; the loopback listener still races it —
            // whichever delivers a valid callback wins.
            var authorizeUrl = new Uri(_auth.AuthorizeUrl(provider, _cfg.LoopbackRedirect, pkce.ChallengeS256, state));
            var webTask = new AuthWebViewFlow().RunAsync(
                authorizeUrl,
                u => u.AbsoluteUri.StartsWith(_cfg.LoopbackRedirect, StringComparison.OrdinalIgnoreCase),
                timeout.Token);
            // WhenAny doesn't throw when either task faults or is cancelled; such a task just
            // isn't IsCompletedSuccessfully, and the flow ends as "cancelled".
            await Task.WhenAny(codeTask, webTask);
            // Cancelling the shared token stops whichever waiter is still running once the first
            // has finished.
            timeout.Cancel();
            // The loopback code wins if both delivered. The WebView code only counts when its
            // returned state matches the one generated here.
            string? code = codeTask.IsCompletedSuccessfully ? codeTask.Result : null;
            if (code is null && webTask.IsCompletedSuccessfully && string.Equals(webTask.Result.Item3, state, StringComparison.Ordinal))
                code = webTask.Result.Item1;
            if (string.IsNullOrEmpty(code))
                return AuthResult.Fail(AuthErrorKind.Network, "Sign-in was cancelled.");
            var r = await _auth.ExchangePkceAsync(code, pkce.Verifier);
            if (r.Succeeded) await OnSignedInAsync(r.Session!, email: null);
            return r;
        }
        catch (Exception ex) { return AuthResult.Fail(AuthErrorKind.Network, ex.Message); }
    }

    /// <summary>Steam sign-in. The WebView start URL is the api host's Steam login;
    /// the finish page hands back the Supabase token pair in its fragment, parsed here
    /// and fed into the same OnSignedInAsync the other providers use.</summary>
    public async Task<AuthResult> SignInSteamAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var (_, fragment, _) = await new AuthWebViewFlow().RunAsync(
                new Uri(_cfg.ApiBaseUrl + "/auth/steam/login"),
                u => u.AbsoluteUri.StartsWith("https://fenrania.example/auth/steam/finish", StringComparison.OrdinalIgnoreCase),
                timeout.Token);
            var (at, rt) = ParseFragmentTokens(fragment);
            // Both tokens are required; a finish page without them counts as a cancel.
            if (string.IsNullOrEmpty(at) || string.IsNullOrEmpty(rt))
                return AuthResult.Fail(AuthErrorKind.Network, "Steam sign-in was cancelled.");
            // The expiry is set to one hour from now rather than read from the token, so the first
            // refresh fires about 58 minutes later.
            var session = new Session(at, rt, DateTime.UtcNow.AddHours(1)); // Supabase access tokens run ~1h
            await OnSignedInAsync(session, email: null);
            return AuthResult.Ok(session);
        }
        catch (Exception ex) { return AuthResult.Fail(AuthErrorKind.Network, ex.Message); }
    }

    static (string? accessToken, string? refreshToken) ParseFragmentTokens(string? fragment)
    {
        if (string.IsNullOrEmpty(fragment)) return (null, null);
        string? at = null, rt = null;
        // Empty segments and pairs without '=' are skipped; if a key repeats, the last value wins.
        // Example: "#access_token=a%2Bb&refresh_token=r" gives ("a+b", "r").
        foreach (var pair in fragment.TrimStart('#').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq < 0) continue;
            var key = pair[..eq]; var value = pair[(eq + 1)..];
            // If unescaping throws, the raw value is used.
            try { value = Uri.UnescapeDataString(value); } catch { /* leave as-is */ }
            if (string.Equals(key, "access_token", StringComparison.Ordinal)) at = value;
            else if (string.Equals(key, "refresh_token", StringComparison.Ordinal)) rt = value;
        }
        return (at, rt);
    }

    async Task OnSignedInAsync(Session s, string? email)
    {
        // Bumping the generation here also voids any timer refresh still in flight from an earlier
        // session, so its late result can't overwrite the session just established.
        lock (_timerGate) { _generation++; _session = s; }
        // Email sign-in passes it explicitly; provider sign-ins don't, but the access
        // token is a JWT whose payload carries the email — read it back from there.
        _email = email ?? EmailFromAccessToken(s.AccessToken);
        _sessionStore.SaveRefreshToken(s.RefreshToken);
        ScheduleRefresh();
        await RefreshEntitlementsAsync();
    }

    static string? EmailFromAccessToken(string jwt)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length != 3) return null;
            // Convert base64url to base64 and pad to a multiple of 4. Example: a 10-char payload
            // has 10 % 4 = 2, so "==" is appended.
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            var pad = b64.Length % 4;
            if (pad != 0) b64 += new string('=', 4 - pad);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            var root = doc.RootElement;
            // Google/Discord sign-ins carry the account's real name in user_metadata
            // (full_name for Google, name for Discord) — prefer that over the bare
            // email whenever the provider supplied one; otherwise fall through to
            // the email claim.
            if (root.TryGetProperty("user_metadata", out var meta) && meta.ValueKind == JsonValueKind.Object)
            {
                if (meta.TryGetProperty("full_name", out var fullName) && fullName.ValueKind == JsonValueKind.String
                    && !string.IsNullOrEmpty(fullName.GetString())) return fullName.GetString();
                if (meta.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String
                    && !string.IsNullOrEmpty(name.GetString())) return name.GetString();
            }
            // The email claim is the last resort; null when it's absent or not a string.
            return root.TryGetProperty("email", out var email) && email.ValueKind == JsonValueKind.String
                ? email.GetString() : null;
        }
        catch { return null; }       // never let a weird token shape break sign-in
    }

    /// <summary>Queries /entitlements with the current session and refreshes the gate.
    /// No session → anonymous. Network off → keeps the stored grace (or Free) for
    /// offline resilience.</summary>
    public async Task RefreshEntitlementsAsync()
    {
        try
        {
            // Capture the session under the shared lock — Logout()/the refresh swap both
            // write _session under it, and this method awaits repeatedly afterwards, so
            // touching _session directly after those awaits would race them.
            string? capturedToken;
            lock (_timerGate) { capturedToken = _session?.AccessToken; }
            // No session means no entitlements to fetch, so the gate drops to Anonymous.
            if (capturedToken is null)
            {
                Status = Anonymous();
                RaiseChanged();
                return;
            }
            Entitlements? ent;
            // Any fetch exception is treated as being offline.
            try { ent = await _entitlements.FetchAsync(capturedToken); }
            catch { ent = null; }   // network off → fall back to the stored grace below

            if (ent is not null)
            {
                // Only a non-empty grace token replaces the stored one, so a response without it
                // keeps the previous offline fallback.
                if (!string.IsNullOrEmpty(ent.GraceJwt)) _sessionStore.SaveGrace(ent.GraceJwt);
                (EffectiveCaps Caps, DateTime ExpUtc)? grace = GraceToken.TryParse(ent.GraceJwt ?? "", out var c, out var exp) ? (c, exp) : null;
                var snap = EntitlementSnapshot.Resolve(ent, grace, DateTime.UtcNow);
                // Owning Pro takes precedence over an active Plus subscription.
                var kind = ent.OwnsPro ? AccountKind.ProClient
                         : ent.Plus.Status == PlusStatus.Active ? AccountKind.SignedInPlus
                         : AccountKind.SignedIn;
                Status = new AccountStatus(kind, _email, _email, snap, ent.ProLicenseKey, ent.Plus.PeriodEnd);
                RaiseChanged();
                return;
            }

            // Offline: fall back to the stored grace token so the client
            // behaves on the tier the server last granted, not a hardcoded Free.
            var stored = _sessionStore.LoadGrace();
            (EffectiveCaps Caps, DateTime ExpUtc)? fb = stored is not null && GraceToken.TryParse(stored, out var fc, out var fexp) ? (fc, fexp) : null;
            var snap2 = EntitlementSnapshot.Resolve(null, fb, DateTime.UtcNow);
            // Offline keeps the current kind, except Anonymous becomes SignedIn since a session
            // token exists; no licence key is carried.
            Status = new AccountStatus(Status.Kind == AccountKind.Anonymous ? AccountKind.SignedIn : Status.Kind, _email, _email, snap2, null);
            RaiseChanged();
        }
        catch { /* never let a refresh failure crash the app */ }
    }

    /// <summary>Startup: restore a session from the stored refresh token + hydrate
    /// the grace cache first (so the gate is already honest before the network call lands).</summary>
    public async Task StartupSilentLoginAsync()
    {
        try
        {
            var rt = _sessionStore.LoadRefreshToken();
            // Without a stored refresh token the status stays Anonymous.
            if (rt is null) return;
            var stored = _sessionStore.LoadGrace();
            (EffectiveCaps Caps, DateTime ExpUtc)? fb = stored is not null && GraceToken.TryParse(stored, out var fc, out var fexp) ? (fc, fexp) : null;
            // Show the cached grace tier before the network call so gates are right during the
            // refresh; the email isn't known yet, hence null.
            if (fb is not null)
            {
                Status = new AccountStatus(AccountKind.SignedIn, null, null,
                    EntitlementSnapshot.Resolve(null, fb, DateTime.UtcNow), null);
                RaiseChanged();
            }
            var refreshed = await _auth.RefreshAsync(rt);
            // At startup _email is normally still null, so OnSignedInAsync reads the name back
            // from the new access token.
            if (refreshed.Succeeded) await OnSignedInAsync(refreshed.Session!, _email);
        }
        catch { /* offline / refresh failed — the stored grace above is the fallback */ }
    }

    public void Logout()
    {
        // Bump the generation so an in-flight RefreshTimerTickAsync that already has a
        // new token back from the server can't resurrect the session we're tearing
        // down right now; both the clear and the bump must be atomic with that tick's
        // check-then-write, hence the same lock.
        string? tokenToRevoke;
        lock (_timerGate) { _generation++; tokenToRevoke = _session?.AccessToken; _session = null; }
        _email = null;
        StopRefresh();
        if (tokenToRevoke is not null) _ = _auth.LogoutAsync(tokenToRevoke);   // fire-and-forget; local clear regardless
        _sessionStore.Clear();
        Status = Anonymous();
        RaiseChanged();
    }

    // --- Silent refresh (before access-token expiry) ---

    void ScheduleRefresh()
    {
        if (_session is null) return;
        // Example: token expiring in 60 min gives a 58 min delay; one expiring in 1 min gives -1
        // min, raised to 5 s below.
        var delay = _session.AccessExpiresUtc - DateTime.UtcNow - RefreshLeadTime;
        if (delay < MinRefreshDelay) delay = MinRefreshDelay;
        lock (_timerGate)
        {
            // Dispose the previous timer so at most one refresh is pending.
            _refreshTimer?.Dispose();
            // Fires once; a successful refresh schedules the next one.
            _refreshTimer = new Timer(OnRefreshTimerTick, null, delay, Timeout.InfiniteTimeSpan);
        }
    }

    void StopRefresh()
    {
        lock (_timerGate)
        {
            _refreshTimer?.Dispose();
            _refreshTimer = null;
        }
    }

    void OnRefreshTimerTick(object? state)
    {
        // The task is discarded; RefreshTimerTickAsync catches its own failures.
        _ = RefreshTimerTickAsync();
    }

    async Task RefreshTimerTickAsync()
    {
        var generation = _generation;    // snapshot before any await; Logout() bumps this
        try
        {
            // The refresh uses the stored refresh token, which every sign-in and successful
            // refresh persists, rather than reading _session.
            var rt = _sessionStore.LoadRefreshToken();
            if (rt is null) return;
            var r = await _auth.RefreshAsync(rt);
            // A failed refresh schedules no new timer, so silent refreshing stops until the next
            // sign-in or launch.
            if (r.Succeeded)
            {
                // Check-then-write under the same lock Logout() uses, so a logout
                // that landed during the await wins.
                lock (_timerGate)
                {
                    if (generation != _generation) return;   // logged out (or another refresh landed) while we awaited
                    _session = r.Session;
                }
                // Persist the newly issued refresh token so the next tick and the next launch use
                // it.
                _sessionStore.SaveRefreshToken(r.Session!.RefreshToken);
                ScheduleRefresh();
                await RefreshEntitlementsAsync();
            }
        }
        catch { /* offline — try again on next launch */ }
    }
}
