using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fenrania.Core.Account;
using Fenrania.Core.App;

namespace Fenrania.App.Services;

/// <summary>
/// Owns live over-limit enforcement. Evaluates
/// <see cref="OverLimitReconciler.Evaluate"/> on account state or running-server changes,
/// persists grace via <see cref="OverLimitStore"/>, enforces keep-one with a grace-expiry
/// random pick and banned force-stop + logout. UI-neutral: state is NEVER booleans —
/// consumers pattern-match <see cref="CurrentState"/>. Marshals <see cref="Changed"/> /
/// <see cref="Suspended"/> onto the UI thread via the injected <paramref name="post"/>.
/// </summary>
public sealed class OverLimitCoordinator
{
    private const int AllowedConcurrent = 1;

    private readonly AccountService _account;
    private readonly HostingSupervisor _supervisor;
    private readonly AppController _controller;
    private readonly OverLimitStore _store;
    private readonly PlatformConfig _cfg;
    private readonly Action<Action> _post;   // dispatch helper: marshal to UI thread

    public event Action? Changed;
    public event Action? Suspended;

    public OverLimitState CurrentState { get; private set; }

    // Provider of currently-running servers (live: bound to HostingSupervisor). Defaults to none.
    private Func<IReadOnlyList<RunningServer>> _runningProvider = () => Array.Empty<RunningServer>();

    public OverLimitCoordinator(AccountService account, HostingSupervisor supervisor,
        AppController controller, OverLimitStore store, PlatformConfig cfg, Action<Action> post)
    {
        _account = account;
        _supervisor = supervisor;
        _controller = controller;
        _store = store;
        _cfg = cfg;
        _post = post;
        // Loaded from the store so that a grace deadline carries over from an earlier run.
        CurrentState = _store.Load();
        // Only account changes trigger Evaluate here. Running-server changes must call Evaluate
        // themselves.
        _account.Changed += Evaluate;
    }

    /// <summary>
    /// Until this is called, Evaluate sees no running servers.
    /// </summary>
    public void SetRunningServersProvider(Func<IReadOnlyList<RunningServer>> provider) => _runningProvider = provider;

    /// <summary>Recompute and act. Safe to call from any thread; never throws.</summary>
    public void Evaluate()
    {
        try
        {
            var snapshot = _account.Status.Snapshot;
            var running = _runningProvider();
            // Grace is read back from the store on each pass, not from CurrentState.
            var persisted = _store.Load();
            var decision = OverLimitReconciler.Evaluate(snapshot, _cfg.EnforceConcurrencyLimit,
                running, AllowedConcurrent, persisted, DateTime.UtcNow, _cfg.OverLimitGraceHours);
            Apply(decision);
        }
        catch
        {
            // best-effort; the reconciler is the source of truth on the next event.
        }
    }

    private void Apply(ReconcileDecision decision)
    {
        switch (decision)
        {
            case ReconcileDecision.None:
                break;

            case ReconcileDecision.EnterGrace grace:
                SaveAndNotify(new OverLimitState(true, grace.DeadlineUtc, null, grace.Reason));
                break;

            // Nothing is saved here, so the stored deadline is left as it is.
            case ReconcileDecision.HoldGrace:
                // already entered / counting down — just refresh listeners.
                NotifyChanged();
                break;

            case ReconcileDecision.ClearGrace:
                SaveAndNotify(OverLimitState.Inactive);
                break;

            case ReconcileDecision.Enforce enforce:
                // Stop extras detached.
                _ = Task.Run(() =>
                {
                    try { StopServers(enforce.StopIds); }
                    catch { }
                    finally { SaveAndNotify(OverLimitState.Inactive); }
                });
                break;

            case ReconcileDecision.Ban ban:
                _ = Task.Run(() =>
                {
                    try { StopServers(ban.StopIds); }
                    catch { }
                    finally
                    {
                        // clear the persisted grace state
                        _store.Save(OverLimitState.Inactive);
                        CurrentState = OverLimitState.Inactive;
                        NotifyChanged();
                    }
                    // Logout runs only after the stops and the grace reset. Suspended is raised
                    // after it, on the UI thread.
                    try { _account.Logout(); } catch { }
                    _post(() => Suspended?.Invoke());
                });
                break;
        }
    }

    private void StopServers(IReadOnlyList<string> ids)
    {
        foreach (var id in ids)
        {
            // Each stop has its own catch, so one failure does not skip the remaining ids.
            try
            {
                _supervisor.NotifyExpectedStop(id);
                _controller.StopServer(id);
            }
            catch { }
        }
    }

    /// <summary>Record the user's chosen keep-server (dashboard radio / banner pick).</summary>
    public void SetChosenKeep(string id) => SaveAndNotify(CurrentState with { KeepServerId = id });

    /// <summary>Stop all running servers except <paramref name="keepId"/> (used by Resume to
    /// actually free the slot the user chose to keep, since ResumeAsync itself doesn't stop extras).</summary>
    public Task EnforceKeepOnlyAsync(string keepId)
    {
        // The id list is taken now, before the task starts. If keepId is not running, every listed
        // server is stopped.
        var ids = _runningProvider().Select(r => r.Id).Where(id => id != keepId).ToList();
        return Task.Run(() => { try { StopServers(ids); } catch { } });
    }

    private void SaveAndNotify(OverLimitState state)
    {
        // The state is saved before CurrentState changes and listeners are told, so handlers never
        // see state newer than the store.
        _store.Save(state);
        CurrentState = state;
        NotifyChanged();
    }

    /// <summary>
    /// Handlers run later on the UI thread, not inside the caller's call.
    /// </summary>
    private void NotifyChanged() => _post(() => Changed?.Invoke());
}
