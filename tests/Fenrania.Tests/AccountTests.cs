using Fenrania.Core.Account;
using Fenrania.Core.Query;
using Fenrania.Stubs.PlatformService;
using Xunit;

namespace Fenrania.Tests;

/// <summary>
/// Account jobs through the Core classes AccountService and OverLimitCoordinator join (those two live in the
/// WinUI app, AccountService uses its dispatcher), with platform.json pointed at the loopback platform stand-in.
/// </summary>
public sealed class AccountTests : IDisposable
{
    readonly TempDir _temp = new("fenrania-account-");
    string Dir => _temp.Path;
    readonly PlatformServiceStandIn _service = new();
    readonly PlatformConfig _cfg;
    readonly SupabaseAuthClient _auth;
    readonly EntitlementClient _entitlements;

    public AccountTests()
    {
        // The anon key is just a non-empty placeholder, so HasAnonKey is true and sign-in counts
        // as configured.
        File.WriteAllText(Path.Combine(Dir, PlatformConfig.FileName), $$"""
            { "SupabaseUrl": "{{_service.BaseUrl}}", "SupabaseAnonKey": "anon", "ApiBaseUrl": "{{_service.BaseUrl}}" }
            """);
        _cfg = PlatformConfig.Load(Dir);
        _auth = new SupabaseAuthClient(new HttpGet(), _cfg);
        _entitlements = new EntitlementClient(new HttpGet(), _cfg);
    }

    public void Dispose()
    {
        _service.Dispose();
        _temp.Dispose();
    }

    /// <summary>
    /// A new store on the same folder each time stands in for a restart, so only what was persisted
    /// to disk is seen.
    /// </summary>
    SessionStore NewSessionStore() => new(Dir, SecretProtectorFactory.Create(Dir));

    async Task<Session> SignInWithEmailCodeAsync(string email)
    {
        Assert.True((await _auth.SendOtpAsync(email)).Succeeded);
        var r = await _auth.VerifyOtpAsync(email, _service.LastCodeFor(email)!);
        Assert.True(r.Succeeded, r.Message);
        // Persisting the refresh token is what lets a later NewSessionStore find it.
        NewSessionStore().SaveRefreshToken(r.Session!.RefreshToken);
        return r.Session;
    }

    [Fact]
    public async Task Email_code_sign_in_survives_a_restart_reads_Free_and_sign_out_clears_it()
    {
        Assert.True(_cfg.HasAnonKey);
        await SignInWithEmailCodeAsync("ada@example.test");

        // A restart: a new store on the same folder, then the silent login from its refresh token.
        var store = NewSessionStore();
        var restored = await _auth.RefreshAsync(store.LoadRefreshToken()!);
        Assert.True(restored.Succeeded, restored.Message);
        var ent = await _entitlements.FetchAsync(restored.Session!.AccessToken);
        Assert.NotNull(ent);
        Assert.Equal(PlusStatus.None, ent.Plus.Status);
        Assert.False(EntitlementSnapshot.Resolve(ent, null, DateTime.UtcNow).Effective.UnlimitedGames);

        // Sign-out, as AccountService.Logout: revoke on the service, clear the local session.
        await _auth.LogoutAsync(restored.Session.AccessToken);
        store.Clear();
        Assert.Null(NewSessionStore().LoadRefreshToken());
        // The old refresh token is refused after LogoutAsync, so sign-out also revokes the session
        // on the service side and does not only clear the local store.
        Assert.False((await _auth.RefreshAsync(restored.Session.RefreshToken)).Succeeded);
    }

    [Fact]
    public async Task A_wrong_code_is_refused_and_a_missing_platform_config_leaves_sign_in_unconfigured()
    {
        Assert.True((await _auth.SendOtpAsync("bob@example.test")).Succeeded);
        var code = _service.LastCodeFor("bob@example.test")!;
        // This picks a code that cannot match the issued one: "000001" if the issued code happens
        // to be "000000", else "000000".
        var wrong = await _auth.VerifyOtpAsync("bob@example.test", code == "000000" ? "000001" : "000000");
        Assert.False(wrong.Succeeded);
        Assert.Null(wrong.Session);

        // A folder that does not exist gives a config without an anon key, and sign-in then stays
        // unconfigured.
        var bare = PlatformConfig.Load(Path.Combine(Dir, "no-such-folder"));
        Assert.False(bare.HasAnonKey);
    }

    [Fact]
    public async Task Free_runs_one_server_and_a_second_one_is_stopped_after_the_grace_period()
    {
        var session = await SignInWithEmailCodeAsync("cy@example.test");
        var snapshot = EntitlementSnapshot.Resolve(await _entitlements.FetchAsync(session.AccessToken), null, DateTime.UtcNow);
        var gate = new EntitlementGate(snapshot, _cfg.EnforceConcurrencyLimit);
        Assert.IsType<StartDecision.Allow>(gate.EvaluateStart(new List<string>(), "a"));
        var swap = Assert.IsType<StartDecision.ConfirmSwap>(gate.EvaluateStart(new List<string> { "a" }, "b"));
        // One server is already running, so Free asks to swap and names the one that would stop.
        Assert.Equal(new[] { "a" }, swap.RunningIds);

        // A second server runs anyway (started off the gated path): grace, persisted as OverLimitCoordinator does.
        var now = DateTime.UtcNow;
        // "a" has the larger second value (3 against 0) and is the one kept by default below.
        var running = new List<RunningServer> { new("a", 3, now.AddHours(-1)), new("b", 0, now) };
        // The store is read again on each call, so grace state saved between calls changes the
        // decision.
        ReconcileDecision Evaluate(DateTime at) => OverLimitReconciler.Evaluate(snapshot, _cfg.EnforceConcurrencyLimit,
            running, 1, new OverLimitStore(Dir).Load(), at, _cfg.OverLimitGraceHours);
        var grace = Assert.IsType<ReconcileDecision.EnterGrace>(Evaluate(now));
        // The deadline is exactly 24 hours after the first evaluation, so this config's grace
        // length is 24 hours.
        Assert.Equal(now.AddHours(24), grace.DeadlineUtc);
        new OverLimitStore(Dir).Save(new OverLimitState(true, grace.DeadlineUtc, null, grace.Reason));
        Assert.IsType<ReconcileDecision.HoldGrace>(Evaluate(now.AddHours(1)));

        // After the deadline all but one stop: the busiest by default, else the server the user chose to keep.
        var enforce = Assert.IsType<ReconcileDecision.Enforce>(Evaluate(grace.DeadlineUtc.AddMinutes(1)));
        Assert.Equal("a", enforce.KeepId);
        Assert.Equal(new[] { "b" }, enforce.StopIds);
        var store = new OverLimitStore(Dir);
        // The with-expression keeps the saved deadline and reason and only sets the server to
        // keep, which flips the result to keep "b" and stop "a".
        store.Save(store.Load() with { KeepServerId = "b" });
        enforce = Assert.IsType<ReconcileDecision.Enforce>(Evaluate(grace.DeadlineUtc.AddMinutes(1)));
        Assert.Equal("b", enforce.KeepId);
        Assert.Equal(new[] { "a" }, enforce.StopIds);
    }

    [Fact]
    public async Task Offline_the_last_entitlement_holds_until_its_grace_expires()
    {
        _service.SetPlan("di@example.test", PlatformServiceStandIn.Plan.Plus);
        var session = await SignInWithEmailCodeAsync("di@example.test");
        var ent = await _entitlements.FetchAsync(session.AccessToken);
        // The grace token from the Plus entitlement is persisted so it can still be read once the
        // service is gone.
        NewSessionStore().SaveGrace(ent!.GraceJwt!);

        _service.Dispose();   // offline
        Assert.Null(await _entitlements.FetchAsync(session.AccessToken));
        Assert.True(GraceToken.TryParse(NewSessionStore().LoadGrace()!, out var caps, out var exp));
        var offline = EntitlementSnapshot.Resolve(null, (caps, exp), DateTime.UtcNow);
        Assert.True(new EntitlementGate(offline, _cfg.EnforceConcurrencyLimit).AllowsConcurrentRun);

        // One second past the token's expiry, the snapshot falls back to Free's caps.
        var expired = EntitlementSnapshot.Resolve(null, (caps, exp), exp.AddSeconds(1));
        Assert.Equal(EffectiveCaps.Free, expired.Effective);
        Assert.False(new EntitlementGate(expired, _cfg.EnforceConcurrencyLimit).AllowsConcurrentRun);
    }
}
