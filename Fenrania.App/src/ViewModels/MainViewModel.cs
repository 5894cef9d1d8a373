using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using Fenrania.App.Services;
using Fenrania.Core;
using Fenrania.Core.Models;
using Fenrania.Core.Process;
using Fenrania.Core.Query;

namespace Fenrania.App.ViewModels;

/// <summary>Drives the list and the per-server commands. Operations delegate to the framework-free
/// <see cref="Fenrania.Core.App.AppController"/>; the ones that block (which can run for minutes) are
/// pushed to a thread-pool task and report back through a <c>post</c> action the page supplies
/// (it dispatches onto the UI thread).</summary>
public partial class MainViewModel : INotifyPropertyChanged, Fenrania.Core.App.ISupervisedLauncher
{
    /// <summary>
    /// Every server query and operation in this class goes through the controller, and Refresh
    /// re-reads the controller's entry list to rebuild the rows.
    /// </summary>
    private readonly Fenrania.Core.App.AppController _controller;
    /// <summary>
    /// The supervisor keeps managed servers running; this class suspends and resumes it per id
    /// around restarts, updates, reinstalls and backups, and marks intentional stops as expected so
    /// those exits are not logged as crashes.
    /// </summary>
    private readonly Fenrania.Core.App.HostingSupervisor _supervisor;

    /// <summary>
    /// Caps how many times a row without a Steam art id asks the resolver for icon or hero art. The
    /// counters live on the row, and this class resets them when custom art is removed or the logo
    /// is reset.
    /// </summary>
    private const int MaxNonSteamArtTries = 5;
    private readonly AccountService _account;
    private readonly Core.App.EventLog _events;
    private readonly NonSteamArtResolver _resolver;
    /// <summary>
    /// Filled lazily by PollPlayersAsync and then kept for the life of the view model; until the
    /// first poll, address fields are built without it, and ResetPublicAddress can pass a null IP.
    /// </summary>
    private string? _lanIp;
    private string? _publicIp;
    /// <summary>
    /// Reentrancy flag for PollPlayersAsync: a call that arrives while a poll is in flight returns
    /// at once instead of starting a second pass over the rows.
    /// </summary>
    private bool _pollRunning;
    /// <summary>
    /// Null when the constructor ran on a thread without a dispatcher queue; the methods that fall
    /// back on it then run their status updates inline on whatever thread they are on.
    /// </summary>
    private readonly DispatcherQueue? _uiDispatcher;
    private ServerRowViewModel? _selectedServer;
    /// <summary>
    /// Prefix of the event message that announces a new build. AlreadyAnnouncedUpdate strips this
    /// exact text to read the build back, so the text must stay identical on both sides or every
    /// refresh would announce the build again.
    /// </summary>
    private const string UpdateAvailablePrefix = "Update available → build ";
    private const long MaxDownloadBytes = 5L * 1024 * 1024 * 1024;
    /// <summary>
    /// SampleRunningHealth flags a row when CPU is above 60 percent or the working set is above
    /// 4096 MB. Both comparisons are strict, so exactly 60 percent or exactly 4096 MB is not
    /// flagged.
    /// </summary>
    private const double HighCpuPercent = 60;
    private const double HighMemoryMb = 4096;
    /// <summary>
    /// _firstRunStarted makes the first-run scan one-shot per view model; _firstRunDismissed hides
    /// the first-run panels for the rest of the session.
    /// </summary>
    private bool _firstRunStarted;
    private bool _firstRunDismissed;

    public MainViewModel(Fenrania.Core.App.AppController controller, Fenrania.Core.App.HostingSupervisor supervisor,
        Fenrania.App.Services.AccountService account)
    {
        _controller = controller;
        // The event log is the controller's own instance, so the view model reads from and appends
        // to the same log the controller exposes.
        _events = controller.EventLog;
        // Field initializers run before the constructor body, so _http is already set here.
        _resolver = new Fenrania.App.Services.NonSteamArtResolver(_http);
        // Fan the controller's event-log appends out to pages
        _events.Appended += id => EventAppended?.Invoke(id);
        _supervisor = supervisor;
        // The supervisor starts managed servers through this view model, which logs and attaches them.
        supervisor.Attach(this);
        _account = account;
        // Every property derived from the account status is re-announced on each change. A new
        // account-bound property has to be added to this list before the UI will update it.
        _account.Changed += () =>
        {
            Notify(nameof(AccountStatus));
            Notify(nameof(IsSignedIn));
            Notify(nameof(IsSignedOut));
            Notify(nameof(AccountDisplayText));
            Notify(nameof(AccountInitial));
        };
        // WinUI returns null here when the constructor is not on a thread with a dispatcher queue,
        // which is why each later use checks for null.
        _uiDispatcher = DispatcherQueue.GetForCurrentThread();
        // Any add, remove or move in Servers re-projects the sidebar. Refresh's sort moves and an
        // install's placeholder row therefore reach FilteredServers without a separate call.
        Servers.CollectionChanged += (_, _) => ApplyFilter();
        // Refresh runs last because it reads _supervisor and the controller, so both must already
        // be assigned.
        Refresh();
    }

    /// <summary>
    /// Supervisor launches get a post that enqueues onto the captured dispatcher, or runs inline
    /// when there is none. The "Supervisor" actor changes the Started event text and skips the
    /// port-conflict check, which LaunchAttached runs only for "You".
    /// </summary>
    void Core.App.ISupervisedLauncher.Launch(string id) =>
        LaunchAttached(id, a => { if (_uiDispatcher is null) a(); else _uiDispatcher.TryEnqueue(() => a()); }, actor: "Supervisor");

    /// <summary>
    /// This asks the controller directly instead of through SafeRunning, so a controller exception
    /// reaches the supervisor rather than reading as "not running".
    /// </summary>
    bool Core.App.ISupervisedLauncher.IsRunning(string id) => _controller.IsServerRunning(id);

    /// <summary>Idempotent hosting sweep (run on the UI tick): the supervisor starts missing managed servers and
    /// notices exits, then crash-loop faults are reflected onto the list rows.</summary>
    public void ReconcileHosting()
    {
        _supervisor.Reconcile();
        // Reflect crash-loop faults onto the list rows (which track only the running Process handle otherwise).
        foreach (var row in Servers)
        {
            // The event is written only on the transition from healthy to faulted, so repeated
            // ticks while a row stays faulted do not spam the log. A row that leaves the faulted
            // state clears the flag silently.
            var faulted = _supervisor.StatusOf(row.Id).Faulted;
            if (faulted && !row.Faulted)
                _events.Append(row.Id, Fenrania.Core.App.ServerEventKind.Crashed, "Faulted — auto-restart paused (crash-looped)");
            row.Faulted = faulted;
        }
    }

    /// <summary>
    /// Running is judged by the controller rather than by row.IsRunning, so a simulated row counts
    /// only if the controller also reports its server as running.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<string> RunningIds() =>
        Servers.Where(r => SafeRunning(r.Id)).Select(r => r.Id).ToList();

    /// <summary>Write the liveness heartbeat from the running servers' current state.</summary>
    public void HeartbeatTick() => _heartbeat.Beat(RunningIds());

    /// <summary>Stamp a clean exit at shutdown so next launch knows there was no crash.</summary>
    public void MarkSessionClean()
    {
        _heartbeat.Beat(RunningIds());            // capture the final running set
        _heartbeat.MarkClean();
    }

    /// <summary>Run once at startup: compare the last heartbeat with the (possibly) adopted servers and write any
    /// dirty-shutdown notes.</summary>
    public void ReconcileLifecycleOnStartup()
    {
        try { new Fenrania.Core.Lifecycle.LifecycleStartup(_heartbeat, _reconciler, _hostLog, _events).Reconcile(RunningIds(), DateTime.UtcNow); }
        catch { /* lifecycle markers are best-effort; never block startup */ }
    }

    /// <summary>Append a host-level lifecycle note.</summary>
    public void AppendHostNote(string message, Core.App.ServerEventKind kind, DateTime timestampUtc) =>
        _events.AppendHost(kind, message, timestampUtc);

    /// <summary>Substring filter over the list (matched against each server's display name).</summary>
    public string SearchText
    {
        // A null assignment is stored as an empty string, which ApplyFilter reads as "match
        // everything"; each assignment re-projects the list immediately.
        get => _searchText;
        set { _searchText = value ?? ""; ApplyFilter(); }
    }

    /// <summary>Apply <see cref="SearchText"/> plus the collapse state to the backing <see cref="Servers"/>, while
    /// keeping the instance-aware sort and the controller's persisted order.</summary>
    public void ApplyFilter()
    {
        // Requires every row Id to be unique: ToDictionary throws on a duplicate key. Slots
        // reference servers by id, and this map turns them back into the existing row view models.
        var byId = Servers.ToDictionary(r => r.Id);
        // SidebarProjection decides the slot order and which groups get headers. This method only
        // passes it the entries, a case-insensitive substring match on DisplayName and the folded
        // group ids, then maps the slots back to view models.
        var slots = Core.Instances.SidebarProjection.Project(
            Servers.Select(r => r.Entry).ToList(),
            e => _searchText.Length == 0
                 || e.DisplayName.Contains(_searchText, StringComparison.OrdinalIgnoreCase),
            _collapsedGroups);

        // Collects the header and row view models in display order; FilteredServers is edited
        // towards this list below.
        var visible = new List<object>();
        foreach (var slot in slots)
        {
            if (slot is Core.Instances.HeaderSlot h)
            {
                // Headers are cached by group id, so the same GroupHeaderViewModel instance
                // survives every re-projection. The reconciliation below compares by reference,
                // and a fresh instance on each pass would be removed and reinserted every time.
                if (!_headers.TryGetValue(h.GroupId, out var head)) _headers[h.GroupId] = head = new GroupHeaderViewModel(h.GroupId, h.AppId, h.GameName);
                head.Count = h.Count;
                head.IsCollapsed = h.Collapsed;
                visible.Add(head);
            }
            else if (slot is Core.Instances.ServerSlot s && byId.TryGetValue(s.Id, out var row))
            {
                // A ServerSlot whose id has no row in Servers fails the pattern above and is
                // dropped. IsGroupChild is rewritten on every projection, so a row that leaves a
                // group loses the flag.
                row.IsGroupChild = s.IsGroupChild;
                visible.Add(row);
            }
        }

        foreach (var header in visible.OfType<GroupHeaderViewModel>())
        {
            // A header borrows the icon of the first row in Servers order from its group that has
            // one. When no row has an icon yet, the header keeps whatever icon it had before.
            var icon = Servers.FirstOrDefault(r => r.GroupId == header.GroupId && r.IconSource is not null)?.IconSource;
            if (icon is not null) header.IconSource = icon;
        }

        // FilteredServers is edited in place rather than cleared, so it raises per-item changes
        // instead of a reset. Example: current [A, B, C], visible [C, A]. B is removed, giving [A,
        // C]; at i = 0, C is found at 1 and moved to 0, giving [C, A]; at i = 1, A is already in
        // place.
        for (int i = FilteredServers.Count - 1; i >= 0; i--) if (!visible.Contains(FilteredServers[i])) FilteredServers.RemoveAt(i);
        for (int i = 0; i < visible.Count; i++)
        {
            int k = FilteredServers.IndexOf(visible[i]);
            if (k < 0) FilteredServers.Insert(i, visible[i]);
            else if (k != i) FilteredServers.Move(k, i);
        }
    }

    /// <summary>Fold / unfold a group by its id, then re-project the sidebar.</summary>
    public void ToggleGroupCollapse(string groupId)
    {
        // HashSet.Add returns false when the id is already present, so this single line both folds
        // an unfolded group and unfolds a folded one.
        if (!_collapsedGroups.Add(groupId)) _collapsedGroups.Remove(groupId);
        ApplyFilter();
    }

    /// <summary>The first instance row in the displayed order, for "open the first instance" on a header click.</summary>
    public ServerRowViewModel? FirstServerRow() { foreach (var x in FilteredServers) if (x is ServerRowViewModel s) return s; return null; }

    /// <summary>Fired when the UI should show a server's console (e.g. right after a fresh install).</summary>
    public event Action<ServerRowViewModel>? SelectionRequested;
    private void RequestSelection(ServerRowViewModel row) => SelectionRequested?.Invoke(row);

    /// <summary>Fired when a NEW game install fails. The shell presents an offer to point Fenrania at the
    /// native server if the user already owns the game on Steam (Steam-owned servers can't be fetched
    /// anonymously, so adding the local folder runs it without touching SteamCMD).</summary>
    public event Action<(string Name, string Message)>? InstallFailed;
    /// <summary>
    /// With ownershipGated set to true, the ownership wording is used whatever the raw text says.
    /// The message is built even when InstallFailed has no subscribers.
    /// </summary>
    private void RaiseInstallFailed(string name, string rawMessage, bool ownershipGated = false)
        => InstallFailed?.Invoke((name, DescribeInstallFailure(name, rawMessage, ownershipGated)));

    /// <summary>Fired after a game is actually installed (appId, name, iconAppId, source label).</summary>
    public event Action<(int AppId, string Name, int IconAppId, string SourceLabel)>? GameInstalled;
    private void RaiseGameInstalled(int appId, string name, int iconAppId, string sourceLabel) => GameInstalled?.Invoke((appId, name, iconAppId, sourceLabel));

    /// <summary>Builds the install-failure message, flagging installs that Steam gates behind ownership.</summary>
    /// <param name="rawMessage">SteamCMD's raw failure output, if that's where the error came from.</param>
    private static string DescribeInstallFailure(string name, string rawMessage, bool ownershipGated = false)
    {
        // A null raw message is treated as empty. Then only the explicit flag can mark the failure
        // as ownership-gated, and the lead falls back to the generic "did not complete" sentence.
        string raw = rawMessage ?? "";
        // The caller's flag is widened by a case-insensitive scan of the raw output for any of the
        // listed markers. One match switches the whole message to the ownership explanation, e.g.
        // raw text containing "no subscription" in any case.
        ownershipGated = ownershipGated
            || raw.Contains("No subscription", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("Invalid Platform", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("Access Denied", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("0x402", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("0x602", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("requires a license", StringComparison.OrdinalIgnoreCase);

        // A failure that is not gated shows the trimmed raw output as its lead, or the generic
        // sentence when the output is blank. Both kinds of lead end with the same closing advice
        // paragraph.
        var lead = ownershipGated
            ? $"{name}'s dedicated server can't be installed anonymously — Steam requires an account that owns the game to download it."
            : (string.IsNullOrWhiteSpace(raw) ? $"The install of {name} did not complete." : raw.Trim());
        return $"{lead}\n\nIf you own {name} on Steam, install its dedicated server yourself and add it here with “I already have it” (point Fenrania at the folder).";
    }

    /// <summary>
    /// The icon service loads and caches every kind of art used here: icons, heroes, logos, boxart
    /// and the custom overrides stored per server id.
    /// </summary>
    private readonly IconService _icons = new IconService(null);
    /// <summary>
    /// Per-server drains: RefreshRemoteAsync begins one before a supervised update, and TickDrains
    /// advances it through its announce, save and finish callbacks.
    /// </summary>
    private readonly Core.App.DrainCoordinator _drains = new Core.App.DrainCoordinator(new Core.App.SystemClock());
    private readonly PlayerCountResolver _players = new PlayerCountResolver();
    /// <summary>
    /// Heartbeat state lives under the server store's default data directory. HeartbeatTick and
    /// MarkSessionClean write it, and ReconcileLifecycleOnStartup hands it to the startup
    /// reconciler.
    /// </summary>
    private readonly Core.Lifecycle.SessionHeartbeat _heartbeat = new Core.Lifecycle.SessionHeartbeat(Core.Storage.ServerStore.DefaultDataDir(), new Core.App.SystemClock());
    private readonly Core.Lifecycle.LifecycleReconciler _reconciler = new Core.Lifecycle.LifecycleReconciler();
    private readonly Core.Lifecycle.IHostEventLog _hostLog = new WindowsSystemEventLog();
    private readonly IUdpQuery _udp = new UdpQuery();
    private readonly IHttpGet _http = new HttpGet();
    private readonly Core.News.SteamNews _news = new Core.News.SteamNews(new HttpGet());
    private readonly Core.News.GamingRss _gamingRss = new Core.News.GamingRss(new HttpGet());
    private readonly Core.Players.PlayerTracker _playerTracker = new Core.Players.PlayerTracker();
    /// <summary>
    /// The last polled player count per server id. An entry is dropped when the server is not
    /// running or its count can't be read, which makes PlayersOnline return null. It also feeds the
    /// over-limit list and the join/leave deltas.
    /// </summary>
    private readonly Dictionary<string, int> _lastPlayerCount = new();
    /// <summary>
    /// Set 30 minutes ahead when a Steam job fails, and cleared by MarkUpToDate. While an entry is
    /// in the future, RefreshRemoteAsync does not start another supervised auto-update for that id.
    /// </summary>
    private readonly Dictionary<string, DateTime> _autoUpdateCooldownUntil = new();

    private string _searchText = "";
    // Fold state for the sidebar's game headers.
    private readonly Dictionary<string /*groupId*/, GroupHeaderViewModel> _headers = new();
    /// <summary>
    /// Group ids the user has folded. They are held only in memory and passed to the projection
    /// each time ApplyFilter runs.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups = new();

    public ObservableCollection<ServerRowViewModel> Servers { get; } = new();      // the source collection (instances)
    public ObservableCollection<object> FilteredServers { get; } = new();           // headers + instances shown in the sidebar

    /// <summary>Steam app index used for Add Game search; <see cref="RefreshSteamIndexAsync"/> reloads it.</summary>
    private readonly Fenrania.Core.Net.SteamAppIndex _steamIndex = new();

    public string Status { get; private set; } = "";

    // Jobs (install / update / repair): per-id cancellation + resume, async. A job runs async and reports back
    // through post() (dispatched to the UI thread).
    private readonly Dictionary<string, CancellationTokenSource> _jobCts = new();
    /// <summary>
    /// A resume action survives a pause, because the paused branch of the job's completion leaves
    /// it in place; success, cancel and failure remove it.
    /// </summary>
    private readonly Dictionary<string, Action> _resumeJob = new();      // restarts a paused job
    /// <summary>
    /// Pause and cancel both just cancel the token. This set is how the job's completion tells the
    /// two apart, and the completion consumes the mark.
    /// </summary>
    private readonly HashSet<string> _cancelledJobs = new();             // jobs the user cancelled (as opposed to paused)

    /// <summary>
    /// An id joins the guard set when the operation starts and leaves it inside the posted
    /// callback. A second click before the UI thread handles the result is therefore ignored.
    /// </summary>
    private readonly HashSet<string> _backupInFlight = new();    // reentrancy guard for one-click Backup
    private readonly HashSet<string> _restoreInFlight = new();   // reentrancy guard for inline restore

    public ObservableCollection<FirstRunFindingRow> FirstRunFindings { get; } = new();

    public Fenrania.Core.Account.AccountStatus AccountStatus => _account.Status;

    /// <summary>
    /// Signed in means any account kind other than the enum's default value.
    /// </summary>
    public bool IsSignedIn => _account.Status.Kind != default;

    public bool IsSignedOut => !IsSignedIn;

    /// <summary>
    /// Falls back from display name to email to the literal "Account", so the text is never null.
    /// </summary>
    public string AccountDisplayText => AccountStatus.DisplayName ?? AccountStatus.Email ?? "Account";

    /// <summary>
    /// Example: signed in as "example" gives "E". A display text that starts with a symbol, an
    /// empty text, or a signed-out account gives "?".
    /// </summary>
    public string AccountInitial
    {
        get
        {
            if (IsSignedIn)
            {
                var text = AccountDisplayText;
                if (!string.IsNullOrEmpty(text) && char.IsLetterOrDigit(text[0]))
                    return text.Substring(0, 1).ToUpperInvariant();
            }
            return "?";
        }
    }

    /// <summary>
    /// Fills missing row icons only from art already on disk: custom icons first, then, for rows
    /// with no Steam art id, a resolver URL that is already cached and whose image is cached, then
    /// cached Steam icons. Rows that already have an icon are skipped.
    /// </summary>
    public async Task LoadCachedIconsAsync()
    {
        // Iterates a snapshot because each await can let Refresh or an install change Servers in
        // the meantime.
        foreach (var row in Servers.ToList())
        {
            if (row.IconSource is not null) continue;
            var custom = await _icons.GetCustomAsync(row.Id);
            if (custom is not null)
            {
                row.IconSource = custom;
                continue;
            }
            int iconAppId = _controller.IconAppIdFor(row.Id);
            // A non-positive icon app id marks a row without Steam art; for such a row, only a
            // resolver URL already in the cache with its image already stored is used here.
            if (iconAppId <= 0)
            {
                var (key, name) = ArtIdentity(row);
                if (!_resolver.HasCachedIconUrl(key)) continue;
                string? iconHint = _controller.RemoteArtFor(row.Id).Item1;
                var url = await _resolver.ResolveIconUrlAsync(key, name, iconHint);
                if (!string.IsNullOrEmpty(url) && _icons.IsRemoteCached(url))
                {
                    var remote = await _icons.GetRemoteAsync(url);
                    if (remote is not null)
                    {
                        row.IconSource = remote;
                        row.NonSteamIconResolved = true;
                    }
                }
            }
            else if (_icons.IsCached(iconAppId))
            {
                var icon = await _icons.GetAsync(iconAppId, null);
                if (icon is not null) row.IconSource = icon;
            }
        }
    }

    /// <summary>
    /// Stores the bytes as the server's custom hero, then loads them back. Unlike SetCustomLogo, it
    /// applies the image to the row directly rather than through post. Any failure becomes the
    /// status text.
    /// </summary>
    public async Task SetCustomHeroBytesAsync(string id, byte[] data)
    {
        try
        {
            _icons.SetCustomHeroBytes(id, data);
            var row = Servers.FirstOrDefault(r => r.Id == id);
            var hero = await _icons.GetCustomHeroAsync(id);
            if (row != null && hero is not null)
            {
                row.HeroIsCustom = true;
                row.HeroImage = hero;
            }
            Status = $"Custom header image set for {NameOf(id)}.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// HeroImage is cleared first because ResolveHeroAsync returns at once while a hero is present.
    /// The attempt flags and try counter are reset so the lookup runs in full again instead of
    /// being cut short by earlier tries.
    /// </summary>
    public async Task RemoveCustomHeroAsync(string id, Action<Action> post)
    {
        _icons.DeleteCustomHero(id);
        _resolver.ClearHeroCache(id);
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row != null)
        {
            row.HeroImage = null;
            row.HeroIsCustom = false;
            row.HeroResolveAttempted = false;
            row.NonSteamHeroResolved = false;
            row.NonSteamHeroTries = 0;
            await ResolveHeroAsync(row, post);
        }
        Status = $"Reverted {NameOf(id)} header to app-managed art.";
    }

    /// <summary>
    /// The logo reaches the row through post, while the status line is set on the current thread.
    /// </summary>
    public async Task SetCustomLogo(string id, string sourceFile, Action<Action> post)
    {
        try
        {
            _icons.SetCustomLogo(id, sourceFile);
            var row = Servers.FirstOrDefault(r => r.Id == id);
            var custom = await _icons.GetCustomLogoAsync(id);
            if (row != null && custom is not null)
                post(() => row.HeroLogo = custom);
            Status = $"Custom logo set for {NameOf(id)}.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// The hero is cleared along with the logo because ApplyHeroAndLogoAsync only re-applies a logo
    /// together with a hero; clearing the logo alone would leave the row without one.
    /// </summary>
    public async Task ResetLogo(string id, Action<Action> post)
    {
        _icons.DeleteCustomLogo(id);
        _resolver.ClearLogoCache(id);
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row != null)
        {
            row.HeroLogo = null;
            row.HeroImage = null;
            row.HeroResolveAttempted = false;
            row.NonSteamHeroResolved = false;
            row.NonSteamHeroTries = 0;
            await ResolveHeroAsync(row, post);
        }
        Status = $"Reverted {NameOf(id)} logo to app-managed art.";
    }

    /// <summary>
    /// Copies the chosen file into the custom icon store and loads it back for the row; any
    /// exception becomes the status text.
    /// </summary>
    public async Task SetCustomIconAsync(string id, string path)
    {
        try
        {
            _icons.SetCustom(id, path);
            var row = Servers.FirstOrDefault(r => r.Id == id);
            var icon = await _icons.GetCustomAsync(id);
            if (row != null && icon is not null) row.IconSource = icon;
            Status = $"Custom icon set for {NameOf(id)}.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// ResolveIconAsync begins with ResolveHeroAsync, which returns immediately while the row still
    /// has a hero, so in practice only the icon is looked up again here.
    /// </summary>
    public async Task RemoveCustomIconAsync(string id, Action<Action> post)
    {
        _icons.DeleteCustom(id);
        _resolver.ClearIconCache(id);
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row != null)
        {
            row.IconSource = null;
            row.IconResolveAttempted = false;
            row.NonSteamIconResolved = false;
            row.NonSteamIconTries = 0;
            await ResolveIconAsync(row, post);
        }
        Status = $"Reverted {NameOf(id)} to app-managed art.";
    }

    /// <summary>
    /// Used after an update: drops the cached Steam icon for the art id and fetches it again with a
    /// fresh client icon hash, which is read on the thread pool. Rows without a Steam art id are
    /// left alone.
    /// </summary>
    private async Task RefreshIconAsync(ServerRowViewModel row)
    {
        int iconAppId = _controller.IconAppIdFor(row.Id);
        if (iconAppId <= 0) return;
        _icons.Invalidate(iconAppId);
        string? hash = await Task.Run(() => _controller.ClientIconHashFor(iconAppId));
        var icon = await _icons.GetAsync(iconAppId, hash);
        if (icon is not null) row.IconSource = icon;
    }

    /// <summary>
    /// Heroes are resolved first. The icon chain then stops at the first hit: an icon already
    /// shown, a custom icon, resolver art for a row without a Steam art id, or the Steam icon.
    /// </summary>
    private async Task ResolveIconAsync(ServerRowViewModel row, Action<Action> post)
    {
        await ResolveHeroAsync(row, post);
        if (row.IconSource is not null) return;

        var custom = await _icons.GetCustomAsync(row.Id);
        if (custom is not null)
        {
            post(() => row.IconSource = custom);
            return;
        }

        int iconAppId = _controller.IconAppIdFor(row.Id);
        if (iconAppId <= 0)
        {
            // A row without Steam art stops asking once an icon resolved or MaxNonSteamArtTries
            // lookups were made. The counter rises before the awaits, so a lookup that fails still
            // uses up a try.
            if (row.NonSteamIconResolved || row.NonSteamIconTries >= MaxNonSteamArtTries) return;
            row.NonSteamIconTries++;
            var (key, name) = ArtIdentity(row);
            string? iconHint = _controller.RemoteArtFor(row.Id).Item1;
            var url = await _resolver.ResolveIconUrlAsync(key, name, iconHint);
            if (string.IsNullOrEmpty(url)) return;
            var remote = await _icons.GetRemoteAsync(url);
            if (remote is not null)
            {
                post(() => row.IconSource = remote);
                row.NonSteamIconResolved = true;
            }
            return;
        }

        string? hash = null;
        // A cached Steam icon loads with a null hash. An uncached one is fetched once per row: the
        // attempt flag is set before the hash lookup, so later calls return early even if that
        // fetch yields nothing.
        if (!_icons.IsCached(iconAppId))
        {
            if (row.IconResolveAttempted) return;
            row.IconResolveAttempted = true;
            hash = await Task.Run(() => _controller.ClientIconHashFor(iconAppId));
        }
        var icon = await _icons.GetAsync(iconAppId, hash);
        if (icon is not null) post(() => row.IconSource = icon);
    }

    private async Task ResolveHeroAsync(ServerRowViewModel row, Action<Action> post)
    {
        // A row that already shows a hero is left alone; clearing HeroImage is how the revert and
        // reset methods force a new lookup.
        if (row.HeroImage is not null) return;

        // A stored custom hero wins over any fetched image and is shown without a logo. If it
        // fails to load, the method falls through to the normal lookup.
        if (_icons.HasCustomHero(row.Id))
        {
            var customHero = await _icons.GetCustomHeroAsync(row.Id);
            if (customHero is not null)
            {
                post(() =>
                {
                    row.HeroIsCustom = true;
                    row.HeroLogo = null;
                    row.HeroImage = customHero;
                });
                return;
            }
        }

        int artAppId = _controller.IconAppIdFor(row.Id);
        if (artAppId <= 0)
        {
            // Heroes and logos share one try counter. Only a found hero sets NonSteamHeroResolved,
            // so a row that gets a logo but no hero keeps retrying until the cap.
            if (row.NonSteamHeroResolved || row.NonSteamHeroTries >= MaxNonSteamArtTries) return;
            row.NonSteamHeroTries++;
            var (key, name) = ArtIdentity(row);
            var remoteArt = _controller.RemoteArtFor(row.Id);
            string? heroUrl = await _resolver.ResolveHeroUrlAsync(key, name, remoteArt.Item2);
            string? logoUrl = await _resolver.ResolveLogoUrlAsync(key, name, null);
            var hero = !string.IsNullOrEmpty(heroUrl) ? await _icons.GetRemoteHeroAsync(heroUrl) : null;
            var logo = !string.IsNullOrEmpty(logoUrl) ? await _icons.GetRemoteLogoAsync(logoUrl) : null;
            if (hero is not null) row.NonSteamHeroResolved = true;
            await ApplyHeroAndLogoAsync(row, hero, logo, post);
            return;
        }

        // While the Steam hero is cached, it is re-read on every call. An uncached hero is fetched
        // once per row, and HeroResolveAttempted stops later calls from repeating that download.
        if (!_icons.IsHeroCached(artAppId) && row.HeroResolveAttempted) return;
        row.HeroResolveAttempted = true;
        // The banner lookup supplies hero and logo URLs for the art app id, and the icon service
        // loads each image keyed by that id.
        var (steamHeroUrl, steamLogoUrl) = await Fenrania.Core.Net.SteamHeader.BannerAsync(artAppId, null);
        var steamHero = await _icons.GetHeroAsync(artAppId, steamHeroUrl);
        var steamLogo = await _icons.GetHeroLogoAsync(artAppId, steamLogoUrl);
        await ApplyHeroAndLogoAsync(row, steamHero, steamLogo, post);
    }

    /// <summary>
    /// A stored custom logo replaces any fetched one. Nothing is posted when there is no hero, so a
    /// logo found without a hero is not shown.
    /// </summary>
    private async Task ApplyHeroAndLogoAsync(ServerRowViewModel row, BitmapImage? hero, BitmapImage? logo, Action<Action> post)
    {
        if (_icons.HasCustomLogo(row.Id))
        {
            var customLogo = await _icons.GetCustomLogoAsync(row.Id);
            if (customLogo is not null) logo = customLogo;
        }
        if (hero is not null)
        {
            post(() =>
            {
                row.HeroIsCustom = false;
                row.HeroImage = hero;
                row.HeroLogo = logo;
            });
        }
    }

    /// <summary>
    /// Fire-and-forget: callers cannot await it, and it does nothing when no server is selected.
    /// </summary>
    public async void EnsureArtForSelected(Action<Action> post)
    {
        var row = SelectedServer;
        if (row != null) await ResolveIconAsync(row, post);
    }

    public async Task<BitmapImage?> ProfileArtAsync(GameProfile p)
    {
        try
        {
            // Prefers the icon app id over the server app id. Ids from 1 up to 900000000 use Steam
            // boxart; any other id goes to the resolver under the "catalog-" key, and any
            // exception yields null.
            int artId = p.IconAppId > 0 ? p.IconAppId : p.AppId;
            if (artId > 0 && artId < 900000001) return await AppArtAsync(artId);
            var url = await _resolver.ResolveIconUrlAsync($"catalog-{p.AppId}", p.Name, null);
            if (string.IsNullOrEmpty(url)) return null;
            return await _icons.GetRemoteAsync(url);
        }
        catch
        {
            return null;
        }
    }

    public async Task<BitmapImage?> SearchResultArtAsync(Fenrania.Core.Net.SteamApp app)
    {
        try
        {
            // Steam boxart is tried first. On a miss, the resolver is asked under a "steamapp-"
            // key with the base game name derived from the index entry's name.
            var art = await AppArtAsync(app.AppId);
            if (art is not null) return art;
            var url = await _resolver.ResolveIconUrlAsync($"steamapp-{app.AppId}", Fenrania.Core.Net.SteamAppIndex.BaseGameName(app.Name), null);
            if (string.IsNullOrEmpty(url)) return null;
            return await _icons.GetRemoteAsync(url);
        }
        catch
        {
            return null;
        }
    }

    public async Task PrewarmCatalogArtAsync()
    {
        // Warms the boxart cache one game at a time, in popularity-rank order of the same art id
        // used for display. Ids outside the boxart range are skipped, and individual failures are
        // ignored.
        foreach (var profile in CatalogGames().OrderBy(g => Core.Catalog.SteamPopularity.RankOf(g.IconAppId != 0 ? g.IconAppId : g.AppId)))
        {
            int artId = profile.IconAppId > 0 ? profile.IconAppId : profile.AppId;
            if (artId <= 0 || artId >= 900000001) continue;
            try { await _icons.GetBoxartAsync(artId); }
            catch { }
        }
    }

    public async Task<string?> StoreGameArtUrlAsync(int serverAppId, string fallbackName)
    {
        try
        {
            // Uses the same "catalog-" key that ArtIdentity and ProfileArtAsync use, so all three
            // share the resolver's cached URL for an app. The catalog name wins over the fallback
            // name.
            string name = _controller.CatalogProfile(serverAppId)?.Name ?? fallbackName;
            return await _resolver.ResolveIconUrlAsync($"catalog-{serverAppId}", name, null);
        }
        catch
        {
            return null;
        }
    }

    private (string Key, string Name) ArtIdentity(ServerRowViewModel row)
    {
        // Rows without an app id key their art on the server id and row name. Catalog rows key on
        // the app id, so all instances of one game share resolved art.
        if (row.AppId <= 0) return (row.Id, row.Name);
        string name = _controller.CatalogProfileFor(row.Id)?.Name ?? row.Name;
        return ($"catalog-{row.AppId}", name);
    }

    public async void EnsureSteamLogoAsync(Action<Action> post)
    {
        // SteamLogo is static and shared by every row. It is loaded once, and then each row is
        // told to re-read it.
        if (ServerRowViewModel.SteamLogo is not null) return;
        var logo = await _icons.GetSteamLogoAsync();
        if (logo is not null)
        {
            post(() =>
            {
                ServerRowViewModel.SteamLogo = logo;
                foreach (var row in Servers) row.NotifySteamLogo();
            });
        }
    }

    public Core.Console.ConsoleTarget ConsoleTargetFor(string id) => _controller.ConsoleTargetFor(id);

    /// <summary>
    /// Commands sent from here are tagged with the "desktop" source and pass a default token, so
    /// they cannot be cancelled from this view model.
    /// </summary>
    public Task<Core.Console.ConsoleResult> SendConsoleCommandAsync(string id, string command) =>
        _controller.SendConsoleCommandAsync(id, command, "desktop", default);

    public Core.Console.RconProvisionResult EnableConsoleRcon(string id) => _controller.EnableRcon(id);

    public void SetConsoleToken(string id, string token) => _controller.SetConsoleToken(id, token);

    public IReadOnlyList<Core.App.ServerEvent> ReadEvents(string id) => _events.Read(id);

    public void ClearEvents(string id) => _events.Clear(id);

    public event Action<string>? EventAppended;

    public static IReadOnlyList<Core.App.LifecycleRow> MergeLifecycle(IReadOnlyList<Core.App.ServerEvent> hostEvents,
        IReadOnlyList<(string, IReadOnlyList<Core.App.ServerEvent>)> servers) =>
        Core.App.GlobalLifecycle.MergeLifecycle(hostEvents, servers);

    public string HomeSummary()
    {
        // Example: 3 rows, 1 running, no updates gives "3 games  ·  1 running". A single row gives
        // "1 game", and parts with zero counts are left out.
        int total = Servers.Count;
        int running = Servers.Count(r => r.IsRunning);
        int updates = Servers.Count(r => r.Badge == VersionBadge.UpdateAvailable);
        var parts = new List<string> { $"{total} game{(total == 1 ? "" : "s")}" };
        if (running > 0) parts.Add($"{running} running");
        if (updates > 0) parts.Add($"{updates} update{(updates == 1 ? "" : "s")} available");
        return string.Join("  ·  ", parts);
    }

    private int ManagedCount => Servers.Count(r => r.IsManaged);

    private int FaultedManagedCount => Servers.Count(r => r.IsManaged && r.Faulted);

    private int RunningManagedCount => Servers.Count(r => r.IsManaged && r.IsRunning);

    public string SyncStatusText
    {
        get
        {
            // Precedence: no managed servers reads as idle before anything else; otherwise any
            // faulted managed server turns the text to attention, and only then does it read as
            // synced.
            if (ManagedCount == 0) return "Idle · no managed servers";
            return FaultedManagedCount > 0 ? $"Attention · {FaultedManagedCount} faulted" : "Synced · driving your servers";
        }
    }

    /// <summary>
    /// Grey, amber and green follow the same precedence as SyncStatusText.
    /// </summary>
    public Microsoft.UI.Xaml.Media.Brush SyncStatusBrush
    {
        get
        {
            if (ManagedCount == 0) return SyncGrey;
            return FaultedManagedCount > 0 ? SyncAmber : SyncGreen;
        }
    }

    /// <summary>
    /// Example: 3 managed servers, 2 running, none faulted gives "The app is supervising 3 servers
    /// (2 running) and will keep them online."
    /// </summary>
    public string SyncStatusTip
    {
        get
        {
            if (ManagedCount == 0)
                return "No servers are set to Managed. Turn on the Supervisor (the eye) for a server and the app keeps it running across crashes and reboots.";
            if (FaultedManagedCount > 0)
                return $"{FaultedManagedCount} managed server{(FaultedManagedCount == 1 ? "" : "s")} crash-looped; auto-restart is paused. Open the server and press Restart.";
            return $"The app is supervising {ManagedCount} server{(ManagedCount == 1 ? "" : "s")} ({RunningManagedCount} running) and will keep {(ManagedCount == 1 ? "it" : "them")} online.";
        }
    }

    /// <summary>
    /// The three sync properties are computed on read and nothing else in this class raises change
    /// events for them, so callers run this after managed, faulted or running state changes.
    /// </summary>
    public void NotifySyncStatus()
    {
        Notify(nameof(SyncStatusText));
        Notify(nameof(SyncStatusBrush));
        Notify(nameof(SyncStatusTip));
    }

    /// <summary>
    /// Builds a fully opaque brush from RGB components.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush SolidBrush(byte r, byte g, byte b) =>
        new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b));

    public async Task<IReadOnlyList<Core.News.NewsItem>> FetchNewsAsync()
    {
        // Only Steam servers with a positive app id are used, each mapped to its news app id.
        // Duplicates are merged, keeping the first server's name. With no qualifying app, an empty
        // list returns without a network call.
        var apps = _controller.ListServers()
            .Where(s => s.Kind == ServerKind.Steam && s.AppId > 0)
            .Select(s => (AppId: _controller.NewsAppIdFor(s.Id), s.Name))
            .Where(x => x.AppId > 0)
            .GroupBy(x => x.AppId)
            .Select(g => (g.Key, g.First().Name))
            .ToList();
        if (apps.Count == 0) return Array.Empty<Core.News.NewsItem>();
        // Asks for 3 items per app with an 8-second timeout, then keeps only Community
        // Announcements items, at most 8 of them.
        var items = await _news.GetForAppsAsync(apps, 3, TimeSpan.FromSeconds(8));
        return items
            .Where(n => n.FeedLabel.Contains("Community Announcements", StringComparison.OrdinalIgnoreCase))
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Fetches 5 items from the gaming feed with an 8-second timeout.
    /// </summary>
    public async Task<IReadOnlyList<Core.News.NewsItem>> FetchGamingNewsAsync() =>
        await _gamingRss.GetAsync(5, TimeSpan.FromSeconds(8));

    public IReadOnlyList<Core.App.LifecycleRow> ReadGlobalLifecycle()
    {
        // Server timelines are labelled with each row's current display name before merging with
        // host events.
        var servers = Servers.Select(r => (r.Name, _events.Read(r.Id))).ToList();
        return MergeLifecycle(_events.ReadHost(), servers);
    }

    public string? PublicIp => _publicIp;

    /// <summary>
    /// No entry, or a time already passed, means no cooldown. Expired entries stay in the map until
    /// MarkUpToDate removes them.
    /// </summary>
    private bool InAutoUpdateCooldown(string id) =>
        _autoUpdateCooldownUntil.TryGetValue(id, out var until) && DateTime.UtcNow < until;

    /// <summary>
    /// DetailVisibility is derived from the selection, so both properties are announced on every
    /// assignment, even when the value is unchanged.
    /// </summary>
    public ServerRowViewModel? SelectedServer
    {
        get => _selectedServer;
        set
        {
            _selectedServer = value;
            Notify(nameof(SelectedServer));
            Notify(nameof(DetailVisibility));
        }
    }

    public Microsoft.UI.Xaml.Visibility DetailVisibility =>
        _selectedServer != null ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>
    /// Walks the log newest-first, skips pause, resume and started-job notes, and decides on the
    /// first other Update event. Example: the log ends with the announcement for build 123 then
    /// "Paused"; "Paused" is skipped, the build matches, and the result is true. If the newest
    /// event had been an update result instead, the result would be false and the build is
    /// announced again.
    /// </summary>
    private bool AlreadyAnnouncedUpdate(string id, string build)
    {
        var events = _events.Read(id);
        for (int i = events.Count - 1; i >= 0; i--)
        {
            var ev = events[i];
            if (ev.Kind != Core.App.ServerEventKind.Update) continue;
            string message = ev.Message;
            if (message == "Paused" || message == "Resumed the update"
                || message.StartsWith("You started ", StringComparison.Ordinal)
                || message.StartsWith("Supervisor started ", StringComparison.Ordinal))
                continue;
            return message.StartsWith(UpdateAvailablePrefix, StringComparison.Ordinal)
                   && message.Substring(UpdateAvailablePrefix.Length) == build;
        }
        return false;
    }

    public async Task RefreshRemoteAsync(Action<Action> post)
    {
        IReadOnlyList<(string Id, Core.App.RemoteInfo Info)> infos;
        try
        {
            // Remote info is read on the thread pool; any failure is treated as "no info", so
            // badges stay as they were while art is still resolved below.
            infos = await Task.Run(() => _controller.GetAllRemoteInfo());
        }
        catch
        {
            infos = Array.Empty<(string, Core.App.RemoteInfo)>();
        }

        foreach (var (id, info) in infos)
        {
            var row = Servers.FirstOrDefault(r => r.Id == id);
            // Simulated rows are skipped so their staged version and badge survive remote
            // refreshes.
            if (row == null || row.Simulated) continue;
            post(() =>
            {
                // The earlier badge is read before it changes, so an announcement is written only
                // on the transition into UpdateAvailable and only if the log hasn't already
                // announced that build.
                bool wasAvailable = row.Badge == VersionBadge.UpdateAvailable;
                row.LatestVersion = info.Version.Latest ?? "unknown";
                // No known latest build gives Unknown; otherwise the controller's UpdateAvailable
                // flag picks between UpdateAvailable and UpToDate.
                row.Badge = info.Version.Latest == null ? VersionBadge.Unknown
                    : info.Version.UpdateAvailable ? VersionBadge.UpdateAvailable : VersionBadge.UpToDate;
                if (!wasAvailable && row.Badge == VersionBadge.UpdateAvailable && !AlreadyAnnouncedUpdate(id, row.LatestVersion))
                    _events.Append(id, Core.App.ServerEventKind.Update, UpdateAvailablePrefix + row.LatestVersion);
                // Auto-update needs all of the following: an available update, supervisor-managed,
                // running, auto-update enabled on the entry, no drain already under way, no job on
                // the row, and no failure cooldown.
                if (row.Badge == VersionBadge.UpdateAvailable && _supervisor.IsManaged(id) && SafeRunning(id) && GetAutoUpdate(id)
                    && !_drains.IsDraining(id) && !row.IsUpdating && !InAutoUpdateCooldown(id))
                {
                    // A server with a console gets a 15-minute drain so players can be warned, and
                    // the update runs when the drain finishes. The return leaves only this posted
                    // callback, not the loop.
                    var console = _controller.ConsoleCommandsFor(id);
                    if (console.HasConsole)
                    {
                        _events.Append(id, Core.App.ServerEventKind.Supervisor, "Supervisor scheduled an auto-update in 15m (draining players)");
                        _drains.Begin(id, console, TimeSpan.FromMinutes(15));
                        return;
                    }
                    UpdateAttached(id, post, "Supervisor");
                }
            });
        }

        // Art is resolved after the badges for every row, one row at a time, so a slow art lookup
        // delays the rows after it.
        foreach (var row in Servers.ToList())
            await ResolveIconAsync(row, post);
    }

    /// <summary>
    /// Returns at most 30 matches from the in-memory Steam index.
    /// </summary>
    public IReadOnlyList<Fenrania.Core.Net.SteamApp> SearchSteam(string query) => _steamIndex.Search(query, _ => false, 30);

    /// <summary>
    /// Matches on app id alone, so any instance of the same game counts as registered.
    /// </summary>
    public bool IsAppRegistered(int appId) => Servers.Any(r => r.AppId == appId);

    public Task RefreshSteamIndexAsync() => _steamIndex.RefreshAsync();

    /// <summary>
    /// The app id is mapped to the id that holds its art before boxart is loaded.
    /// </summary>
    public Task<BitmapImage?> AppArtAsync(int appId) => _icons.GetBoxartAsync(_controller.ArtAppIdFor(appId));

    public IReadOnlyList<string> AvailableBranches(string id) => _controller.AvailableBranches(id);

    public string BranchOf(string id)
    {
        // A controller failure reads as an empty branch.
        try { return _controller.BranchFor(id); }
        catch { return ""; }
    }

    public void SetBranch(string id, string branch)
    {
        try
        {
            _controller.SetBranch(id, branch);
            // An empty branch is shown as "public". The status says the switch happens on the next
            // Update.
            Status = $"{NameOf(id)} set to '{(string.IsNullOrEmpty(branch) ? "public" : branch)}' — Update to switch.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    public void Refresh()
    {
        // Instance labels are normalised before listing, so the names read below already include
        // any relabelling.
        _controller.NormalizeInstanceLabels();
        var entries = _controller.ListServers();
        var seen = new HashSet<string>();
        foreach (var s in entries)
        {
            seen.Add(s.Id);
            var existing = Servers.FirstOrDefault(r => r.Id == s.Id);
            // New entries get a fully populated row. Existing rows are updated in place so their
            // identity, handle, console text and bindings survive.
            if (existing == null)
            {
                Servers.Add(new ServerRowViewModel(s)
                {
                    InstalledVersion = InstalledOf(s),
                    VersionName = SafeVersionName(s.Id),
                    IsManaged = _supervisor.IsManaged(s.Id),
                    IsRunning = SafeRunning(s.Id),
                    IsInstalled = _controller.IsInstalled(s.Id),
                    CatalogVerified = SafeCatalogVerified(s.Id),
                    ForwardPortsLabel = PortsLabelFor(s),
                });
            }
            else
            {
                existing.Reload(s);
                existing.InstalledVersion = InstalledOf(s);
                existing.VersionName = SafeVersionName(s.Id);
                existing.IsManaged = _supervisor.IsManaged(s.Id);
                existing.CatalogVerified = SafeCatalogVerified(s.Id);
                existing.ForwardPortsLabel = PortsLabelFor(s);
                // Simulated rows keep their staged installed and running state; every other field
                // still follows the saved entry.
                if (!existing.Simulated)
                {
                    existing.IsInstalled = _controller.IsInstalled(s.Id);
                    existing.IsRunning = SafeRunning(s.Id);
                }
            }
        }

        // Walks backwards so RemoveAt does not shift indices still to be visited. An install's
        // "installing_" placeholder has no saved entry yet; its install removes it when it ends.
        for (int i = Servers.Count - 1; i >= 0; i--)
            if (!seen.Contains(Servers[i].Id) && !Servers[i].Id.StartsWith("installing_", StringComparison.Ordinal)) Servers.RemoveAt(i);

        // OrderBy is stable, so rows with equal names keep their current relative order. Each Move
        // raises CollectionChanged, which re-projects the sidebar, and ApplyFilter then runs once
        // more at the end.
        var sorted = Servers.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            int k = Servers.IndexOf(sorted[i]);
            if (k != i) Servers.Move(k, i);
        }
        ApplyFilter();
    }

    /// <summary>
    /// Rows with no recorded build show an em dash; StartSteamJob checks for that dash before
    /// writing the build number into its success event.
    /// </summary>
    private static string InstalledOf(ServerEntry s) =>
        !string.IsNullOrEmpty(s.LastKnownBuildId) ? s.LastKnownBuildId : "—";

    /// <summary>
    /// Any controller exception reads as "not running".
    /// </summary>
    private bool SafeRunning(string id)
    {
        try { return _controller.IsServerRunning(id); }
        catch { return false; }
    }

    /// <summary>
    /// No profile, or a failure, reads as verified, so a server with no catalog data is not marked
    /// unverified.
    /// </summary>
    private bool SafeCatalogVerified(string id)
    {
        try { return _controller.CatalogProfileFor(id)?.Verified ?? true; }
        catch { return true; }
    }

    /// <summary>
    /// Reads the auto-update flag from the row's saved entry; a missing row counts as off.
    /// </summary>
    private bool GetAutoUpdate(string id) => Servers.FirstOrDefault(r => r.Id == id)?.Entry.AutoUpdate ?? false;

    private string SafeVersionName(string id)
    {
        try { return _controller.VersionNameFor(id); }
        catch { return ""; }
    }

    /// <summary>
    /// Gates run in order: the row must exist and be neither attached nor launching; missing files
    /// abort with an install hint; a missing prerequisite starts its install and aborts; a user
    /// launch aborts on a busy port. The launch itself then runs on the thread pool. Exceptions
    /// inside the fingerprint, prerequisite and port checks are swallowed, so a failing check does
    /// not block the launch.
    /// </summary>
    public void LaunchAttached(string id, Action<Action> post, string actor = "You", Action? onLaunched = null)
    {
        var row = Servers.FirstOrDefault(r => r.Id == id);
        // A row that already holds a handle, or is mid-launch, returns silently, so repeated
        // Launch clicks and supervisor calls start at most one process per row.
        if (row == null || row.Handle is not null || row.IsLaunching) return;

        try
        {
            var fingerprint = _controller.CheckFingerprint(id);
            // Missing server files flag the row as not installed and stop. A config mismatch only
            // sets a warning and lets the launch go ahead.
            if (fingerprint.Status is Core.Install.FingerprintStatus.MissingExe or Core.Install.FingerprintStatus.ServerMissing)
            {
                row.IsInstalled = false;
                Status = $"{row.Name}: server files are missing — click INSTALL to download it again.";
                return;
            }
            if (fingerprint.Status == Core.Install.FingerprintStatus.Mismatch)
                Status = $"{row.Name}: config file missing — the server will regenerate it (or use Rescan).";
        }
        catch { }

        try
        {
            var profile = _controller.CatalogProfileFor(id);
            // Only the first unsatisfied prerequisite is handled per attempt. It installs in the
            // background, and the user must press Launch again afterwards.
            string? missing = profile?.Prereqs?.FirstOrDefault(p => !PrereqInstaller.IsSatisfied(p));
            if (missing != null)
            {
                string gameName = row.Name;
                Status = $"{gameName}: installing the '{missing}' prerequisite in the background (accept the UAC prompt)…";
                Task.Run(async () =>
                {
                    bool ok = await PrereqInstaller.EnsureAsync(missing, ReportStatus);
                    string msg = ok
                        ? $"{gameName}: prerequisite installed — click Launch again to start it."
                        : PrereqInstaller.ManualFallbackMessage(missing, gameName);
                    if (_uiDispatcher is null) Status = msg;
                    else _uiDispatcher.TryEnqueue(() => Status = msg);
                });
                return;
            }
        }
        catch { }

        // Only user launches check ports. Unresolved ports become 0 through GetValueOrDefault, and
        // the first port found among active TCP or UDP listeners aborts with that port named.
        if (actor == "You")
        {
            try
            {
                var profile = _controller.CatalogProfileFor(id);
                int[] ports =
                {
                    ConnectionInfo.ResolvePort(row.Entry, profile).GetValueOrDefault(),
                    ConnectionInfo.ResolveQueryPort(row.Entry, profile).GetValueOrDefault(),
                };
                var properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                var tcp = properties.GetActiveTcpListeners().Select(l => l.Port).ToHashSet();
                var udp = properties.GetActiveUdpListeners().Select(l => l.Port).ToHashSet();
                if (Fenrania.Core.Net.PortAvailability.FirstConflict(ports, tcp, udp) is int busy)
                {
                    Status = $"Port {busy} is already in use — another server may be running. Stop it or change the port before starting.";
                    return;
                }
            }
            catch { }
        }

        // IsLaunching is set before the task starts and cleared in both posted outcomes, which is
        // what the guard above relies on.
        row.IsLaunching = true;
        Task.Run(() =>
        {
            IServerHandle handle;
            try
            {
                handle = _controller.LaunchServer(id);
            }
            catch (Exception ex)
            {
                // On a launch exception the supervisor is told the server exited, the same call a
                // process exit makes, and the error becomes the status text.
                post(() =>
                {
                    row.IsLaunching = false;
                    Status = $"Could not launch {row.Name}: {ex.Message}";
                    _supervisor.NotifyExited(id);
                });
                return;
            }
            post(() =>
            {
                row.IsLaunching = false;
                AttachHandle(id, row, handle, post, actor);
                // onLaunched runs only after the handle is attached, inside the posted callback.
                onLaunched?.Invoke();
            });
        });

        void ReportStatus(string line)
        {
            if (_uiDispatcher is null) Status = line;
            else _uiDispatcher.TryEnqueue(() => Status = line);
        }
    }

    private void AttachHandle(string id, ServerRowViewModel row, IServerHandle handle, Action<Action> post, string actor)
    {
        // Clearing the expected-stop flag first stops a stale flag from an earlier stop hiding a
        // crash of this new run.
        _supervisor.ClearExpectedStop(id);
        var launchedAt = DateTime.UtcNow;
        row.ClearConsole();
        row.Handle = handle;
        row.IsRunning = true;
        row.LaunchedAtUtc = launchedAt;
        // Two handlers are attached, one for the console and one for player tracking, so each
        // output line is posted to the UI twice.
        handle.OutputLine += line => post(() => row.AppendConsole(line));
        handle.OutputLine += line => post(() =>
        {
            foreach (var ev in _playerTracker.OnConsoleLine(id, line))
                _events.Append(id, Core.App.ServerEventKind.Players, ev.Format());
        });
        handle.Exited += () => post(() =>
        {
            // An exit from a handle the row no longer holds is ignored. This keeps a replaced run,
            // after a restart or a scheduler re-attach, from clearing the new run's state.
            if (row.Handle != handle) return;
            bool expected = _supervisor.WasExpectedStop(id);
            _supervisor.NotifyExited(id);
            row.IsRunning = false;
            row.Handle = null;
            _playerTracker.Clear(id);
            row.CpuPercent = 0;
            row.MemoryMB = 0;
            row.HighResourceUse = false;
            row.LaunchedAtUtc = null;
            var ran = DateTime.UtcNow - launchedAt;
            // Example: an unexpected exit after 3 s prints the "exited immediately" line and logs
            // a crash after launch; after 6 s it prints "server stopped" and logs "exited
            // unexpectedly". Both are under 8 s, so the crash diagnoser still reads the console.
            bool immediate = ran.TotalSeconds < 5;
            row.AppendConsole(immediate ? "— server exited immediately (see errors above) —" : "— server stopped —");
            if (!expected)
                _events.Append(id, Core.App.ServerEventKind.Crashed,
                    immediate ? "Server exited immediately after launch (crash)" : "Server exited unexpectedly (crash)");

            // Diagnosis runs only for unexpected exits within 8 seconds of launch, on the whole
            // console text joined by newlines. A match starts a background prerequisite install.
            if (!expected && ran.TotalSeconds < 8
                && Core.Diagnostics.CrashDiagnoser.Diagnose(string.Join("\n", row.ConsoleLines), -1) is { } diagnosis)
            {
                string gameName = row.Name;
                string installPath = row.Entry.InstallPath;
                Status = $"{gameName} needs {diagnosis.Message} to run. Installing...";
                _events.Append(id, Core.App.ServerEventKind.Crashed,
                    $"Auto-diagnosed from crash output: {diagnosis.Message} ({diagnosis.PrereqId}). Installing.");
                Task.Run(async () =>
                {
                    bool ok;
                    // A diagnosis that names an embedded launcher and a required major version
                    // installs that Java and writes a start script for it. Any other diagnosis
                    // installs its prerequisite by id.
                    if (diagnosis.LauncherEmbedded && diagnosis.RequiredMajor is int major)
                    {
                        string? javaExe = await PrereqInstaller.EnsureJavaAsync(major, ReportStatus);
                        ok = javaExe != null && WriteJavaStartScript(id, installPath, javaExe);
                    }
                    else
                    {
                        ok = await PrereqInstaller.EnsureAsync(diagnosis.PrereqId, ReportStatus);
                    }
                    string msg = ok
                        ? $"{gameName}: {diagnosis.Message} is ready. Click Launch again to start it."
                        : $"{gameName} needs {diagnosis.Message}. {PrereqInstaller.ManualFallbackMessage(diagnosis.PrereqId, gameName)}";
                    if (_uiDispatcher is null) Status = msg;
                    else _uiDispatcher.TryEnqueue(() => Status = msg);
                });
            }
        });

        // Any actor other than "Supervisor" or "Scheduler" is logged as a user launch.
        _events.Append(id, Core.App.ServerEventKind.Started, actor switch
        {
            "Supervisor" => "Supervisor launched the server",
            "Scheduler" => "A scheduled task started the server",
            _ => "You launched the server",
        });
        Status = $"Launched {row.Name}.";
        // Every attach, including scheduler re-attaches, starts its own boot-confirmation check
        // tied to this handle.
        ScheduleBootConfirmationCheck(id, row, handle, post);

        void ReportStatus(string line)
        {
            if (_uiDispatcher is null) Status = line;
            else _uiDispatcher.TryEnqueue(() => Status = line);
        }

        // Writes the start script only for catalog profiles whose process name is "java" and that
        // name a server file; otherwise it returns false, and the failure message with its manual
        // fallback is shown.
        bool WriteJavaStartScript(string serverId, string path, string javaExe)
        {
            try
            {
                var profile = _controller.CatalogProfileFor(serverId);
                if (profile is null || string.IsNullOrWhiteSpace(profile.ServerFile)
                    || !string.Equals(profile.ProcessName, "java", StringComparison.OrdinalIgnoreCase))
                    return false;
                JavaServerProvisioner.WriteStartScript(path, javaExe, profile.ServerFile, profile.ServerExe, profile.DefaultArgs ?? "");
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Brings a row in line with the controller after a scheduled task. No handle clears the row's
    /// run state without writing an event; the same handle changes nothing; a different handle is
    /// attached with the "Scheduler" actor.
    /// </summary>
    public void RefreshAfterSchedulerAction(string id, Action<Action> post)
    {
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row == null) return;
        var handle = _controller.RunningHandle(id);
        if (handle is null)
        {
            if (row.IsRunning || row.Handle is not null)
            {
                row.IsRunning = false;
                row.Handle = null;
                row.CpuPercent = 0;
                row.MemoryMB = 0;
                row.HighResourceUse = false;
                row.LaunchedAtUtc = null;
                _playerTracker.Clear(id);
            }
            return;
        }
        if (row.Handle == handle) return;
        AttachHandle(id, row, handle, post, "Scheduler");
    }

    /// <summary>
    /// After 45 seconds, the boot is confirmed only if the row still holds this same handle and is
    /// running. The entry is reloaded and the event written only when the controller reports that
    /// it recorded a change.
    /// </summary>
    private void ScheduleBootConfirmationCheck(string id, ServerRowViewModel row, IServerHandle handle, Action<Action> post)
    {
        Task.Run(async () =>
        {
            try
            {
                // An exception from the delay ends the check without posting anything.
                await Task.Delay(BootConfirmDelay);
            }
            catch
            {
                return;
            }
            post(() =>
            {
                if (row.Handle != handle || !row.IsRunning) return;
                try
                {
                    if (!_controller.MarkBootConfirmed(id)) return;
                    var entry = _controller.ListServers().FirstOrDefault(s => s.Id == id);
                    if (entry is not null) row.Reload(entry);
                    _events.Append(id, Core.App.ServerEventKind.Supervisor,
                        $"{row.Name} confirmed booting on this machine (ran {(int)BootConfirmDelay.TotalSeconds}s+ without crashing)");
                }
                catch { }
            });
        });
    }

    /// <summary>
    /// Ignores rows that are already stopping or not running. Stopping a managed server also takes
    /// it out of always-on, and the event and status text say so.
    /// </summary>
    public void RequestStop(string id, Action<Action> post)
    {
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row == null || row.Stopping || !row.IsRunning) return;
        row.Stopping = true;
        Status = $"Stopping {row.Name}…";
        string name = row.Name;
        Task.Run(() =>
        {
            bool wasManaged = false;
            try
            {
                // The expected stop is recorded before StopServer so the Exited handler does not
                // log a crash, and managed mode is turned off so the supervisor does not relaunch
                // the server.
                _supervisor.NotifyExpectedStop(id);
                wasManaged = _supervisor.IsManaged(id);
                if (wasManaged) _supervisor.SetManaged(id, false);
                _controller.StopServer(id);
                // Waits up to 20 seconds, polling every 250 ms, while both the row and the
                // controller report the server running. The posted cleanup runs whether or not it
                // stopped in time, and exceptions above are swallowed.
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while (DateTime.UtcNow < deadline && row.IsRunning && SafeRunning(id))
                    Thread.Sleep(250);
            }
            catch { }
            post(() =>
            {
                if (wasManaged) row.IsManaged = false;
                row.IsRunning = false;
                row.Handle = null;
                row.CpuPercent = 0;
                row.MemoryMB = 0;
                row.HighResourceUse = false;
                row.LaunchedAtUtc = null;
                _playerTracker.Clear(id);
                _events.Append(id, Core.App.ServerEventKind.Stopped,
                    wasManaged ? "You stopped the server (turned off the supervisor)" : "You stopped the server");
                Status = wasManaged ? $"Stopped {name} (removed from always-on)." : $"Stopped {name}.";
            });
        });
    }

    /// <summary>
    /// Stops every server through the controller; this method changes no row state itself.
    /// </summary>
    public void StopAllServers() => _controller.StopAllServers();

    public bool AnyRunning => Servers.Any(r => r.IsRunning);

    /// <summary>
    /// A server with no polled count reports 0 players. One with no known launch time, such as a
    /// re-attached server, reports the current time.
    /// </summary>
    public IReadOnlyList<Core.Account.RunningServer> GetRunningServersForOverLimit() =>
        Servers.Where(r => r.IsRunning)
            .Select(r => new Core.Account.RunningServer(
                r.Id,
                _lastPlayerCount.TryGetValue(r.Id, out var players) ? players : 0,
                r.LaunchedAtUtc ?? DateTime.UtcNow))
            .ToList();

    /// <summary>
    /// Toggles staged state for previewing the update flow: running for 3 hours with the given
    /// player text and an available update. Turning it off clears the flag and calls Refresh, which
    /// restores real running and installed state.
    /// </summary>
    public void ToggleSimulation(string id, int players, int max)
    {
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row == null) return;
        if (row.Simulated)
        {
            row.Simulated = false;
            Status = $"Simulation cleared for {row.Name} — live state resumes.";
            Refresh();
            return;
        }
        row.Simulated = true;
        row.IsRunning = true;
        row.LaunchedAtUtc = DateTime.UtcNow.AddHours(-3);
        row.PlayerText = $"{players} / {max}";
        row.LatestVersion = "999999999";
        row.Badge = VersionBadge.UpdateAvailable;
        row.UpdateAvailableSince = DateTime.UtcNow.AddHours(-3);
        Status = $"Simulating: {row.Name} needs an update — {players}/{max} players online.";
    }

    /// <summary>
    /// A running server is stopped as an expected stop (no crash line) off the UI thread, then launched again; the
    /// supervisor is suspended meanwhile so it doesn't relaunch it in the gap. A stopped or faulted server is launched.
    /// </summary>
    public void RestartServer(string id)
    {
        // A row with no handle is just launched. Otherwise the supervisor is suspended and the
        // stop marked as expected before StopServer, so the gap is neither relaunched nor logged
        // as a crash; Resume follows the queued relaunch.
        _supervisor.NotifyManualRestart(id);
        Action<Action> post = a => { if (_uiDispatcher is null) a(); else _uiDispatcher.TryEnqueue(() => a()); };
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row?.Handle is null) { LaunchAttached(id, post, "You"); return; }
        Status = $"Restarting {row.Name}…";
        _supervisor.Suspend(id);
        _supervisor.NotifyExpectedStop(id);
        Task.Run(() =>
        {
            try { _controller.StopServer(id); }
            catch { }
            post(() =>
            {
                // The row lets go of the old run here, as RequestStop does; its exit, if it comes later, is then
                // ignored as one from a replaced handle, and LaunchAttached is not held back by it.
                row.Handle = null;
                row.IsRunning = false;
                _playerTracker.Clear(id);
                LaunchAttached(id, post, "You");
                _supervisor.Resume(id);
            });
        });
    }

    /// <summary>
    /// Attaches handles for servers the controller re-adopted. The launch time stays null because
    /// it is unknown, and no output is subscribed. The exit handler matches AttachHandle's, without
    /// the immediate-exit text or crash diagnosis, and no boot-confirmation check is scheduled.
    /// </summary>
    public void AdoptRunningServers(Action<Action> post)
    {
        foreach (var id in _controller.AdoptRunningServers())
        {
            var row = Servers.FirstOrDefault(r => r.Id == id);
            var handle = _controller.RunningHandle(id);
            if (row == null || handle is null) continue;
            row.ClearConsole();
            row.Handle = handle;
            row.IsRunning = true;
            row.LaunchedAtUtc = null;
            _supervisor.ClearExpectedStop(id);
            row.AppendConsole("— Re-attached to this server; it kept running while Fenrania restarted. —");
            row.AppendConsole("— Live console output isn't available for a re-attached server. Stop and start it from Fenrania to get a live console. —");
            handle.Exited += () => post(() =>
            {
                if (row.Handle != handle) return;
                bool expected = _supervisor.WasExpectedStop(id);
                _supervisor.NotifyExited(id);
                row.IsRunning = false;
                row.Handle = null;
                row.CpuPercent = 0;
                row.MemoryMB = 0;
                row.HighResourceUse = false;
                row.LaunchedAtUtc = null;
                _playerTracker.Clear(id);
                row.AppendConsole("— server stopped —");
                if (!expected)
                    _events.Append(id, Core.App.ServerEventKind.Crashed, "Server exited unexpectedly (crash)");
            });
            _events.Append(id, Core.App.ServerEventKind.Reattached, "Re-attached to the running server after Fenrania restarted");
        }
    }

    public void SampleRunningHealth()
    {
        foreach (var row in Servers)
        {
            // Only rows that are running and hold a handle are sampled; simulated rows without a
            // handle keep their staged values.
            if (!row.IsRunning || row.Handle is null) continue;
            double cpu = row.Handle.CpuPercent;
            // Working-set bytes become MB by dividing by 1024 × 1024. Example: 5 GiB is 5120 MB,
            // above 4096, so the row is flagged whatever its CPU.
            double memoryMb = row.Handle.WorkingSetBytes / (1024d * 1024d);
            row.CpuPercent = cpu;
            row.MemoryMB = memoryMb;
            row.HighResourceUse = cpu > HighCpuPercent || memoryMb > HighMemoryMb;
        }
    }

    /// <summary>
    /// A LAN override wins, otherwise the LAN IP plus the resolved game port. The public address
    /// comes from overrides, config values, the detected IP and the port. A DNS override wins,
    /// otherwise the saved hostname with the port, or null when no hostname is set.
    /// </summary>
    private void RefreshAddressFields(ServerRowViewModel row)
    {
        var profile = _controller.CatalogProfileFor(row.Id);
        var entry = row.Entry;
        string? hostname = _controller.PublicHostname;
        int? port = ConnectionInfo.ResolvePort(entry, profile);
        row.LanAddress = entry.LanOverride ?? WithPort(_lanIp);
        var (configIp, configPort) = _controller.GetConfiguredPublicAddressParts(entry.Id);
        row.PublicAddress = ConnectionInfo.ResolvePublicAddress(entry.PublicIpOverride, entry.PublicPortOverride, configIp, configPort, _publicIp, port);
        row.DnsAddress = entry.DnsOverride ?? (string.IsNullOrWhiteSpace(hostname) ? null : WithPort(hostname));

        // Appends the port only when one is resolved and a host is known. Example: host h with
        // port 27015 gives "h:27015"; with no port the host is returned unchanged.
        string? WithPort(string? host) => host == null || !port.HasValue ? host : $"{host}:{port}";
    }

    public async Task PollPlayersAsync(Action<Action> post)
    {
        if (_pollRunning) return;
        _pollRunning = true;
        try
        {
            // ??= retries a lookup on the next poll whenever the previous one returned null.
            _lanIp ??= NetInfo.LanIpv4();
            _publicIp ??= await NetInfo.PublicIpAsync();

            foreach (var row in Servers.ToList())
            {
                try
                {
                    var profile = _controller.CatalogProfileFor(row.Id);
                    var entry = row.Entry;
                    // Addresses are refreshed for every row, including stopped and simulated ones,
                    // before the player checks.
                    post(() => RefreshAddressFields(row));
                    if (row.Simulated) continue;
                    if (!SafeRunning(row.Id))
                    {
                        post(() => row.PlayerText = "—");
                        _lastPlayerCount.Remove(row.Id);
                        continue;
                    }

                    // Players are queried at the LAN IP, or at loopback when it is unknown, on the
                    // thread pool.
                    string host = _lanIp ?? "127.0.0.1";
                    var res = await Task.Run(() => _players.ResolveAsync(entry, profile, host, _udp, _http));
                    // A count shows as its number. With no count the row shows a dash with the
                    // note in parentheses, and the last known count is dropped.
                    string text = res.Count?.ToString() ?? res.Note ?? "—";
                    post(() => row.PlayerText = res.Count.HasValue ? text : "— (" + res.Note + ")");

                    if (res.Count is not { } count)
                    {
                        _lastPlayerCount.Remove(row.Id);
                        continue;
                    }

                    int current = count.Current;
                    var players = res.Players;
                    // A name list whose length matches the count lets the tracker diff joins and
                    // leaves by name. Without names, and only if the tracker has never seen names
                    // for this server, a change in count is logged instead.
                    if (players != null && players.Count == current)
                    {
                        foreach (var ev in _playerTracker.Sync(row.Id, players))
                            _events.Append(row.Id, Core.App.ServerEventKind.Players, ev.Format());
                    }
                    else if (!_playerTracker.HasSeenNames(row.Id) && _lastPlayerCount.TryGetValue(row.Id, out int previous) && previous != current)
                    {
                        // Example: previous 2, current 5 gives "3 players joined  (2 → 5)";
                        // previous 5, current 4 gives "1 player left  (5 → 4)".
                        int delta = current - previous;
                        _events.Append(row.Id, Core.App.ServerEventKind.Players, delta > 0
                            ? $"{delta} player{(delta == 1 ? "" : "s")} joined  ({previous} → {current})"
                            : $"{-delta} player{(-delta == 1 ? "" : "s")} left  ({previous} → {current})");
                    }
                    // The count is stored after the comparison, so the first poll after a start
                    // sets a baseline without logging anything.
                    _lastPlayerCount[row.Id] = current;
                }
                catch { }
            }
        }
        finally
        {
            _pollRunning = false;
        }
    }

    public string? PublicHostname => _controller.PublicHostname;

    public void SetPublicHostname(string host) => _controller.SetPublicHostname(host);

    public int? PlayersOnline(string serverId) =>
        _lastPlayerCount.TryGetValue(serverId, out var count) ? count : null;

    /// <summary>
    /// Blank names are ignored. The row reloads the renamed entry from the controller so the
    /// display reflects what was saved.
    /// </summary>
    public void RenameServer(string id, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        _controller.RenameServer(id, name);
        var entry = _controller.ListServers().FirstOrDefault(x => x.Id == id);
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (entry is not null && row != null) row.Reload(entry);
    }

    public void ResetName(string id, Action<Action> post)
    {
        var profile = _controller.CatalogProfileFor(id);
        if (profile is null || string.IsNullOrWhiteSpace(profile.Name))
        {
            Status = $"No default name known for {NameOf(id)}.";
            return;
        }
        // The rename is posted, while the status is set immediately on the current thread.
        post(() => RenameServer(id, profile.Name));
        Status = $"Reverted name to '{profile.Name}'.";
    }

    public void SetAddressOverrides(string id, string? lan, string? publicIp, string? publicPort, string? dns, Action<Action> post)
    {
        // Saves the overrides, reloads the row and recomputes its addresses, then starts a poll,
        // which returns at once if one is already running.
        _controller.SetAddressOverrides(id, lan, publicIp, publicPort, dns);
        var entry = _controller.ListServers().FirstOrDefault(x => x.Id == id);
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (entry is not null && row != null)
        {
            row.Reload(entry);
            RefreshAddressFields(row);
        }
        _ = PollPlayersAsync(post);
    }

    /// <summary>
    /// The resolved game port as text, or null when there is no row or no port resolves.
    /// </summary>
    public string? DetectedPublicPort(string id)
    {
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row == null) return null;
        var profile = _controller.CatalogProfileFor(id);
        int? port = ConnectionInfo.ResolvePort(row.Entry, profile);
        return port.HasValue ? port.Value.ToString() : null;
    }

    /// <summary>
    /// Returns the status it sets. No config key for the public IP, or a blank IP, updates only the
    /// overrides. A running server defers the config write. Otherwise the IP and port are written
    /// to the game config, and any failure becomes the status.
    /// </summary>
    public string SetPublicAddressToConfig(string id, string ip, string port)
    {
        if (_controller.PublicAddressConfigKeys(id).Item1 == null || string.IsNullOrWhiteSpace(ip))
            return Status = "Public address updated.";
        if (_controller.IsServerRunning(id))
            return Status = "Public address updated. Stop & start the server to apply the IP/port to the game config.";
        try
        {
            _controller.SetPublicAddressConfig(id, ip, port);
            return Status = "Public address updated — IP/port also saved to the game config.";
        }
        catch (Exception ex)
        {
            return Status = ex.Message;
        }
    }

    public void ResetPublicAddress(string id, Action<Action> post)
    {
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row == null) return;
        var entry = row.Entry;
        // Public IP and port overrides are cleared while the LAN and DNS overrides are kept as
        // they are.
        SetAddressOverrides(id, entry.LanOverride, null, null, entry.DnsOverride, post);
        if (_controller.PublicAddressConfigKeys(id).Item1 == null)
        {
            Status = "Public address reset to detected.";
            return;
        }
        if (_controller.IsServerRunning(id))
        {
            Status = "Public address reset to detected. Stop & start the server to apply it to the game config.";
            return;
        }
        try
        {
            // Writes the detected IP, which is null until a player poll has looked it up, and the
            // detected port into the game config.
            _controller.SetPublicAddressConfig(id, _publicIp, DetectedPublicPort(id));
            Status = "Public address reset — detected IP/port also saved to the game config.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Collects rules for every row's resolved port and applies them in one elevated call on the
    /// thread pool; with no rules it only sets the status.
    /// </summary>
    public void EnsureFirewallAll()
    {
        var specs = new List<Core.Firewall.FirewallRuleSpec>();
        foreach (var row in Servers)
        {
            int? port = ConnectionInfo.ResolvePort(row.Entry, _controller.CatalogProfileFor(row.Id));
            specs.AddRange(Core.Firewall.FirewallRules.For(row.Entry, port));
        }
        if (specs.Count == 0)
        {
            Status = "No server ports resolved — nothing to open.";
            return;
        }
        Status = "Applying firewall rules… (accept the UAC prompt)";
        Task.Run(() =>
        {
            bool ok = FirewallManager.EnsureRules(specs);
            string msg = ok ? $"Firewall: inbound rules applied for {specs.Count} server(s)." : "Firewall not configured (elevation declined).";
            if (_uiDispatcher is null)
            {
                Status = msg;
                return;
            }
            _uiDispatcher.TryEnqueue(() => Status = msg);
        });
    }

    /// <summary>
    /// Formats the server's forwardable ports; an empty string on failure.
    /// </summary>
    private string PortsLabelFor(ServerEntry s)
    {
        try
        {
            return Fenrania.Core.Net.PortForwarding.Label(Fenrania.Core.Net.PortForwarding.PortsFor(s, _controller.CatalogProfileFor(s.Id)));
        }
        catch
        {
            return "";
        }
    }

    public void OpenPortsUpnp(string id, Action<Action> post)
    {
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row == null) return;
        // Reads the entry fresh from the controller rather than from the row, and returns silently
        // if either is missing.
        var entry = _controller.ListServers().FirstOrDefault(s => s.Id == id);
        if (entry is null) return;
        var ports = Fenrania.Core.Net.PortForwarding.PortsFor(entry, _controller.CatalogProfileFor(id));
        if (ports.Count == 0)
        {
            Status = "No known ports to forward for this server.";
            return;
        }
        string label = Fenrania.Core.Net.PortForwarding.Label(ports);
        post(() =>
        {
            row.PortForwardBusy = true;
            Status = $"Opening {label} on your router…";
        });
        Task.Run(async () =>
        {
            // The UPnP request has a 4-second timeout. The busy flag is set and cleared through
            // post, around the request.
            var (status, externalIp) = await Fenrania.Core.Net.PortForwarding.OpenAsync(ports, "Fenrania " + row.Name, TimeSpan.FromSeconds(4));
            post(() =>
            {
                row.PortForwardBusy = false;
                row.PortForward = status;
                // Any status other than NoRouter or Open is reported as a refusal.
                Status = status switch
                {
                    Fenrania.Core.Net.PortForwardStatus.NoRouter => "No UPnP router found — forward the ports manually (see the guide).",
                    Fenrania.Core.Net.PortForwardStatus.Open => $"Opened {label} on your router (external IP {externalIp ?? "?"}, verified via UPnP).",
                    _ => "The router refused the UPnP request — forward the ports manually (see the guide).",
                };
            });
        });
    }

    public async Task VerifyPortForwardingAsync(Action<Action> post)
    {
        // Probes each row's ports with a 4-second timeout, one row at a time. It only ever sets
        // Open, so a failed check leaves an earlier state in place.
        foreach (var row in Servers.ToList())
        {
            var entry = _controller.ListServers().FirstOrDefault(s => s.Id == row.Id);
            if (entry is null) continue;
            var ports = Fenrania.Core.Net.PortForwarding.PortsFor(entry, _controller.CatalogProfileFor(row.Id));
            if (ports.Count == 0) continue;
            try
            {
                if (await Fenrania.Core.Net.PortForwarding.VerifyAsync(ports, TimeSpan.FromSeconds(4)) == Fenrania.Core.Net.PortForwardStatus.Open)
                    post(() => row.PortForward = Fenrania.Core.Net.PortForwardStatus.Open);
            }
            catch { }
        }
    }

    public void EnablePalworldRest(string id, string password)
    {
        var entry = Servers.FirstOrDefault(r => r.Id == id)?.Entry;
        if (entry is null) return;
        try
        {
            // The port is read from the server's current settings and written back along with the
            // password.
            int port = PalworldRest.ReadSettings(entry.InstallPath).Port;
            PalworldRest.EnableRest(entry.InstallPath, port, password);
            Status = "Palworld REST API enabled — restart the server to apply.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Clears any failure cooldown, copies the installed build into LatestVersion so the badge
    /// agrees with it, and removes drain text.
    /// </summary>
    public void MarkUpToDate(string id)
    {
        _autoUpdateCooldownUntil.Remove(id);
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row == null) return;
        row.LatestVersion = row.InstalledVersion;
        row.Badge = VersionBadge.UpToDate;
        row.DrainStatus = null;
    }

    /// <summary>
    /// DrainCoordinator decides when each callback runs. Announce sends the line to the server's
    /// console, shows it on the row and logs it. Save sends the profile's save command, if any.
    /// Finish runs the update as the supervisor. Rows without a handle skip the console sends.
    /// </summary>
    public void TickDrains(Action<Action> post)
    {
        _drains.Tick(
            (id, msg, line) =>
            {
                Servers.FirstOrDefault(r => r.Id == id)?.Handle?.SendLine(line);
                ShowDrainStatus(id, line);
                _events.Append(id, Core.App.ServerEventKind.Broadcast, $"Announced to players: \"{msg}\"");
            },
            id =>
            {
                var console = _controller.ConsoleCommandsFor(id);
                if (console.Save != null)
                    Servers.FirstOrDefault(r => r.Id == id)?.Handle?.SendLine(console.Save);
            },
            id => UpdateAttached(id, post, "Supervisor"));
    }

    private void ShowDrainStatus(string id, string line)
    {
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row != null) row.DrainStatus = line;
    }

    /// <summary>
    /// Returns the status text, a flag and the work, which the caller runs; the work reports
    /// progress lines to the sink, uninstalls through the controller and returns the final text.
    /// </summary>
    public (string, bool, Func<Action<string>, string>) Uninstall(string id) =>
        ($"Uninstalling {NameOf(id)}…", false, sink =>
        {
            sink("Deleting installed game files…");
            _controller.UninstallServer(id);
            sink("Uninstalled — saves & config kept. It stays in your library, ready to reinstall.");
            return "Uninstalled.";
        });

    /// <summary>
    /// A failed file deletion only sets the status; the server is still removed from the library.
    /// </summary>
    public void RemoveFromLibrary(string id, bool deleteFiles)
    {
        if (deleteFiles)
        {
            try { _controller.UninstallServer(id); }
            catch (Exception ex) { Status = ex.Message; }
        }
        Remove(id);
    }

    /// <summary>
    /// The expected stop is recorded before the stop so its exit is not logged as a crash. The
    /// supervisor forgets the id only after the entry is removed, and Refresh then drops the row.
    /// </summary>
    public void Remove(string id)
    {
        _supervisor.NotifyExpectedStop(id);
        _controller.StopServer(id);
        _controller.RemoveServer(id);
        _supervisor.Forget(id);
        Refresh();
    }

    /// <summary>
    /// Returns the new instance id, or null with the error in the status.
    /// </summary>
    public async Task<string?> AddInstanceAsync(string id)
    {
        Status = "Creating a new instance…";
        try
        {
            string newId = await Task.Run(() => _controller.AddInstance(id, null));
            Refresh();
            Status = "Added a new server instance.";
            return newId;
        }
        catch (Exception ex)
        {
            Status = "Could not add instance: " + ex.Message;
            return null;
        }
    }

    public async Task<string?> DuplicateInstanceAsync(string id)
    {
        Status = "Duplicating the server…";
        try
        {
            string newId = await Task.Run(() => _controller.DuplicateInstance(id, null));
            Refresh();
            Status = "Duplicated the server.";
            return newId;
        }
        catch (Exception ex)
        {
            Status = "Could not duplicate: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Stopping and deleting run together off the UI thread; supervisor cleanup and Refresh follow
    /// only if both succeed.
    /// </summary>
    public async Task DeleteInstanceAsync(string id)
    {
        try
        {
            _supervisor.NotifyExpectedStop(id);
            await Task.Run(() =>
            {
                _controller.StopServer(id);
                _controller.DeleteInstance(id);
            });
            _supervisor.Forget(id);
            Refresh();
            Status = "Deleted the server instance.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    public void ApplyReorder(IReadOnlyDictionary<string, int> changes)
    {
        // An empty change set does nothing, so no write and no Refresh happen.
        if (changes.Count == 0) return;
        _controller.ApplySortOrder(changes);
        Refresh();
    }

    public void RenameInstance(string id, string label)
    {
        try
        {
            _controller.RenameInstance(id, label);
            Refresh();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Headers are skipped, so indexes count rows only. Example: [header, A, B, header, C] gives A
    /// = 0, B = 1, C = 2.
    /// </summary>
    public void PersistSidebarOrder(IEnumerable<object> items)
    {
        var order = new Dictionary<string, int>();
        int index = 0;
        foreach (var item in items)
            if (item is ServerRowViewModel row) order[row.Id] = index++;
        ApplyReorder(order);
    }

    public void SetManaged(string id, bool managed)
    {
        // Setting the current value again is a no-op, so no duplicate event is written. A change
        // reconciles immediately, so enabling starts the server now rather than on the next tick.
        if (_supervisor.IsManaged(id) == managed) return;
        _supervisor.SetManaged(id, managed);
        _events.Append(id, Core.App.ServerEventKind.Supervisor, managed ? "You enabled the supervisor (always-on)" : "You disabled the supervisor");
        _supervisor.Reconcile();
    }

    public bool HasDataProfile(string id) => _controller.HasDataProfile(id);

    public IReadOnlyList<Core.App.BackupInfo> ListBackups(string id) => _controller.ListBackups(id);

    /// <summary>
    /// The supervisor is suspended and the stop marked as expected, so an exit during the backup is
    /// neither relaunched nor logged as a crash. Resume runs in finally on the worker thread, while
    /// the guard is cleared in the posted callback.
    /// </summary>
    public void Backup(string id, Action<Action> post)
    {
        if (!_backupInFlight.Add(id)) return;
        _supervisor.Suspend(id);
        _supervisor.NotifyExpectedStop(id);
        Task.Run(() =>
        {
            try
            {
                _controller.Backup(id);
                post(() =>
                {
                    _backupInFlight.Remove(id);
                    Status = $"Backed up {NameOf(id)}.";
                    Refresh();
                });
            }
            catch (Exception ex)
            {
                post(() =>
                {
                    _backupInFlight.Remove(id);
                    Status = ex.Message;
                });
            }
            finally
            {
                _supervisor.Resume(id);
            }
        });
    }

    public void RescanProfile(string id)
    {
        try
        {
            _controller.RescanProfile(id);
            Status = $"Rescanned {NameOf(id)} — profile updated.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    public void WipeServer(string id, bool eraseConfig)
    {
        try
        {
            _controller.WipeServer(id, eraseConfig);
            Status = eraseConfig ? $"Wiped {NameOf(id)} (save state + config)." : $"Wiped {NameOf(id)} save state.";
            Refresh();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    public void RestoreBackup(string id, string backupId, Action<Action> post)
    {
        // The reentrancy guard blocks a second restore of the same id. Unlike Backup, the
        // supervisor is not suspended, and a non-Ok result shows its message.
        if (!_restoreInFlight.Add(id)) return;
        Task.Run(() =>
        {
            try
            {
                var result = _controller.RestoreBackup(id, backupId);
                post(() =>
                {
                    _restoreInFlight.Remove(id);
                    Status = result.Ok ? $"Restored {NameOf(id)}." : result.Message;
                    Refresh();
                });
            }
            catch (Exception ex)
            {
                post(() =>
                {
                    _restoreInFlight.Remove(id);
                    Status = ex.Message;
                });
            }
        });
    }

    public void AddByFolder(string path, Action<Action> post)
    {
        ServerEntry draft;
        try
        {
            // Preview, confirm and Refresh run synchronously, so the row exists before the
            // background prerequisite work starts.
            var detection = _controller.PreviewAdd(path);
            if (detection.Draft is null)
            {
                Status = $"Could not detect a server at {path}.";
                return;
            }
            _controller.ConfirmAdd(detection.Draft);
            draft = detection.Draft;
            Status = $"Added {draft.Name}.";
            Refresh();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            return;
        }

        // Scans the added folder for dependencies and installs them one by one, stopping at the
        // first failure with its manual fallback message. A failed scan is treated as no
        // dependencies.
        Task.Run(async () =>
        {
            IReadOnlyList<string> dependencies = Array.Empty<string>();
            try { dependencies = Core.Detection.DependencyScanner.Scan(draft.InstallPath, draft.ServerExe); }
            catch { }
            foreach (var prereq in dependencies)
            {
                if (!await PrereqInstaller.EnsureAsync(prereq, line => post(() => Status = line)))
                {
                    string fallback = PrereqInstaller.ManualFallbackMessage(prereq, draft.Name);
                    post(() => Status = fallback);
                    break;
                }
            }
        });
    }

    public void Consolidate(string gameFolder)
    {
        try
        {
            var result = _controller.Consolidate(gameFolder);
            // A consolidation warning takes precedence over the success text.
            Status = result.Report.Warning ?? $"Consolidated to {result.Report.MovedTo}.";
            Refresh();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    public bool UseRedesignedWindow => _controller.UseRedesignedWindow;

    public void SetUseRedesignedWindow(bool value) => _controller.SetUseRedesignedWindow(value);

    public Core.Config.ConfigView GetConfig(string id) => _controller.GetConfig(id);

    public IReadOnlyDictionary<string, string> GetConfigDefaults(string id)
    {
        // An empty map on failure, so callers always get a map.
        try { return _controller.GetConfigDefaults(id); }
        catch { return new Dictionary<string, string>(); }
    }

    public bool SaveConfig(string id, Core.Config.ConfigSaveRequest req)
    {
        try
        {
            _controller.SaveConfig(id, req);
            Status = $"Saved {NameOf(id)} config.";
            return true;
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            return false;
        }
    }

    public void CaptureDefaults(string configFile)
    {
        // Saves a ".gsdefaults" copy beside the config only if none exists yet, so the first
        // capture is kept. Missing files and copy errors are ignored.
        if (string.IsNullOrWhiteSpace(configFile) || !File.Exists(configFile)) return;
        string defaultsFile = configFile + ".gsdefaults";
        try
        {
            if (!File.Exists(defaultsFile)) File.Copy(configFile, defaultsFile);
        }
        catch { }
    }

    public bool HasDefaults(string configFile) =>
        !string.IsNullOrWhiteSpace(configFile) && File.Exists(configFile + ".gsdefaults");

    /// <summary>
    /// Overwrites the config with its saved copy; false when there is no copy or the copy fails.
    /// </summary>
    public bool RestoreDefaults(string configFile)
    {
        if (string.IsNullOrWhiteSpace(configFile)) return false;
        string defaultsFile = configFile + ".gsdefaults";
        if (!File.Exists(defaultsFile)) return false;
        try
        {
            File.Copy(defaultsFile, configFile, true);
            Status = "Restored original settings.";
            return true;
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Falls back to the raw id when no row matches, e.g. after a removal.
    /// </summary>
    private string NameOf(string id) => Servers.FirstOrDefault(s => s.Id == id)?.Name ?? id;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public bool IsFirstRunScanning { get; private set; }

    public bool FirstRunScanComplete { get; private set; }

    /// <summary>
    /// The panel shows while scanning, or once findings exist, unless dismissed.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility ShowFirstRunPanel =>
        _firstRunDismissed || (!IsFirstRunScanning && FirstRunFindings.Count <= 0)
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;

    /// <summary>
    /// The empty state shows only after a finished scan found nothing, unless dismissed.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility ShowFirstRunEmptyState =>
        _firstRunDismissed || !FirstRunScanComplete || FirstRunFindings.Count != 0
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;

    /// <summary>
    /// Example: scanning with no findings makes the panel visible and the empty state collapsed, so
    /// the overlay shows; after dismissal all three collapse.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility ShowFirstRunOverlay =>
        ShowFirstRunPanel != Microsoft.UI.Xaml.Visibility.Visible && ShowFirstRunEmptyState != Microsoft.UI.Xaml.Visibility.Visible
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;

    public string FirstRunHeaderText => IsFirstRunScanning ? "Scanning your PC for existing servers…" : "Found on this PC";

    public string FirstRunCountText =>
        FirstRunFindings.Count == 1 ? "1 server already on this PC" : $"{FirstRunFindings.Count} servers already on this PC";

    public void StartFirstRunScanIfEmpty(Action<Action> post)
    {
        // Runs at most once per view model, and only when the library is empty at the time of the
        // call.
        if (_firstRunStarted || Servers.Count > 0) return;
        _firstRunStarted = true;
        IsFirstRunScanning = true;
        Notify(nameof(IsFirstRunScanning));
        Notify(nameof(FirstRunHeaderText));
        Notify(nameof(ShowFirstRunPanel));
        Notify(nameof(ShowFirstRunEmptyState));
        Notify(nameof(ShowFirstRunOverlay));
        _ = RunFirstRunScanAsync(post);
    }

    private async Task RunFirstRunScanAsync(Action<Action> post)
    {
        try
        {
            var scanner = _controller.CreateFirstRunScanner();
            var roots = _controller.FirstRunRootsToScan();
            // Findings are streamed and posted one at a time, so the list and count grow while the
            // scan runs. A scan error ends the stream silently.
            await foreach (var finding in scanner.ScanAsync(roots, CancellationToken.None))
            {
                var row = new FirstRunFindingRow(finding);
                post(() =>
                {
                    FirstRunFindings.Add(row);
                    Notify(nameof(FirstRunCountText));
                    Notify(nameof(ShowFirstRunPanel));
                    Notify(nameof(ShowFirstRunEmptyState));
                    Notify(nameof(ShowFirstRunOverlay));
                });
            }
        }
        catch { }
        finally
        {
            // Completion is posted from finally, so the scanning state clears even when the scan
            // throws.
            post(() =>
            {
                IsFirstRunScanning = false;
                FirstRunScanComplete = true;
                Notify(nameof(IsFirstRunScanning));
                Notify(nameof(FirstRunHeaderText));
                Notify(nameof(FirstRunScanComplete));
                Notify(nameof(ShowFirstRunPanel));
                Notify(nameof(ShowFirstRunEmptyState));
                Notify(nameof(ShowFirstRunOverlay));
            });
        }
    }

    public void AddAllFirstRunFindings()
    {
        int added = 0;
        // Skips findings already registered, counts only confirmed adds, and ignores any that
        // fail. The panel is dismissed before Refresh shows the new rows.
        foreach (var row in FirstRunFindings.Where(r => !r.Finding.AlreadyRegistered).ToList())
        {
            try
            {
                var detection = _controller.PreviewAdd(row.InstallPath);
                if (detection.Draft is null) continue;
                _controller.ConfirmAdd(detection.Draft);
                added++;
            }
            catch { }
        }
        DismissFirstRunPanel();
        Refresh();
        Status = added == 1 ? "Added 1 server." : $"Added {added} servers.";
    }

    public void DismissFirstRunPanel()
    {
        _firstRunDismissed = true;
        Notify(nameof(ShowFirstRunPanel));
        Notify(nameof(ShowFirstRunEmptyState));
        Notify(nameof(ShowFirstRunOverlay));
    }

    /// <summary>
    /// A catalog game counts as added when any row has its app id, or a row id equals its slugified
    /// name, ignoring case.
    /// </summary>
    private bool IsDownloadableAlreadyAdded(GameProfile profile) =>
        IsAppRegistered(profile.AppId)
        || Servers.Any(r => string.Equals(r.Id, Core.App.AppController.Slugify(profile.Name), StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<GameProfile> SearchDownloadable(string query)
    {
        query = (query ?? "").Trim();
        // Queries shorter than 2 characters after trimming return nothing; otherwise the match is
        // a lowercase substring test, sorted by name.
        if (query.Length < 2) return Array.Empty<GameProfile>();
        string q = query.ToLowerInvariant();
        return _controller.NonSteamcmdCatalog()
            .Where(p => !IsDownloadableAlreadyAdded(p))
            .Where(p => p.Name.ToLowerInvariant().Contains(q))
            .OrderBy(p => p.Name)
            .ToList();
    }

    public IReadOnlyList<GameProfile> CatalogGames() => _controller.AllCatalogGames();

    public void InstallByAppIdAttached(int appId, string name, Action<Action> post)
    {
        // Games that need ownership fail at once with the ownership message, without starting
        // SteamCMD.
        if (Fenrania.Core.Net.SteamAppIndex.RequiresOwnership(appId))
        {
            RaiseInstallFailed(name, "", true);
            return;
        }

        // The catalog download size feeds the requirement, or null when the app has no profile. A
        // drive that can't be queried reports unlimited free space, so the check passes. Example:
        // 10,737,418,240 bytes required is shown as ~10240 MB.
        long required = Core.Install.DiskSpaceCheck.RequiredForSteamInstall(_controller.CatalogProfile(appId)?.DownloadSizeBytes);
        string drive = Path.GetPathRoot(_controller.LibraryRoot) ?? _controller.LibraryRoot;
        long free;
        try { free = new DriveInfo(drive).AvailableFreeSpace; }
        catch { free = long.MaxValue; }
        if (!Core.Install.DiskSpaceCheck.Sufficient(free, required, out _))
        {
            Status = $"Not enough free space on {drive}: needs ~{required / 1048576L} MB, {free / 1048576L} MB free. Free up space and try again.";
            return;
        }

        // The placeholder's "installing_" id keeps Refresh from removing it while no saved entry
        // exists.
        var placeholder = new ServerRowViewModel(new ServerEntry
        {
            Id = $"installing_{appId}",
            Name = name,
            Kind = ServerKind.Steam,
            AppId = appId,
            InstallPath = "",
            ServerExe = "",
        })
        {
            IsUpdating = true,
        };
        Servers.Add(placeholder);
        placeholder.AppendConsole($"— installing {name}… —");
        RequestSelection(placeholder);
        Status = $"Installing {name}…";

        Task.Run(() =>
        {
            try
            {
                // SteamCMD chrome is dropped, and progress only ever rises. A "Success! App" line
                // forces 100 percent.
                var outcome = _controller.InstallByAppId(appId, name, line => post(() =>
                {
                    if (IsSteamcmdChrome(line)) return;
                    placeholder.AppendConsole(line);
                    if (OverallProgress(line) is double pct)
                        placeholder.UpdateProgress = Math.Max(placeholder.UpdateProgress, pct);
                    if (line.Contains("Success! App", StringComparison.OrdinalIgnoreCase))
                        placeholder.UpdateProgress = 100;
                }));
                // The placeholder is removed before Refresh adds the real row. On success, the
                // first row with this app id is selected, primed and checked for prerequisites.
                post(() =>
                {
                    Servers.Remove(placeholder);
                    if (outcome.Succeeded)
                    {
                        Refresh();
                        Status = $"Installed {name}.";
                        RaiseGameInstalled(appId, name, _controller.CatalogProfile(appId)?.IconAppId ?? 0, "Steam");
                        var installed = Servers.FirstOrDefault(r => r.AppId == appId);
                        if (installed != null)
                        {
                            RequestSelection(installed);
                            PrimeAfterInstall(installed.Id, post);
                            ScanAndEnsurePrereqs(installed.Id, installed.Name, post);
                        }
                    }
                    else
                    {
                        Status = outcome.Message;
                        RaiseInstallFailed(name, outcome.Message, false);
                    }
                });
            }
            catch (Exception ex)
            {
                post(() =>
                {
                    Servers.Remove(placeholder);
                    Status = ex.Message;
                    RaiseInstallFailed(name, ex.Message, false);
                });
            }
        });
    }

    private void ScanAndEnsurePrereqs(string id, string gameName, Action<Action> post)
    {
        Task.Run(async () =>
        {
            var entry = _controller.ListServers().FirstOrDefault(s => s.Id == id);
            if (entry is null) return;
            IReadOnlyList<string> scanned = Array.Empty<string>();
            try { scanned = Core.Detection.DependencyScanner.Scan(entry.InstallPath, entry.ServerExe); }
            catch { }
            // Profile prerequisites come first, then scanned ones, with duplicates removed
            // ignoring case. Installation stops at the first failure and shows that prerequisite's
            // manual fallback.
            var prereqs = (_controller.CatalogProfileFor(id)?.Prereqs ?? Array.Empty<string>())
                .Concat(scanned)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var prereq in prereqs)
            {
                if (!await PrereqInstaller.EnsureAsync(prereq, line => post(() => Status = line)))
                {
                    post(() => Status = PrereqInstaller.ManualFallbackMessage(prereq, gameName));
                    break;
                }
            }
        });
    }

    public void InstallByDownload(GameProfile profile, Action<Action> post, string? reinstallId = null)
    {
        // A reinstall reuses the existing row and suspends the supervisor with an expected stop; a
        // new install adds an "installing_" placeholder. The work then runs in
        // DownloadAndInstallAsync on the thread pool.
        var existing = reinstallId != null ? Servers.FirstOrDefault(r => r.Id == reinstallId) : null;
        bool reinstall = existing != null;
        var placeholder = existing ?? new ServerRowViewModel(new ServerEntry
        {
            Id = $"installing_{profile.AppId}",
            Name = profile.Name,
            Kind = ServerKind.Steam,
            AppId = profile.AppId,
            InstallPath = "",
            ServerExe = "",
        });
        placeholder.IsUpdating = true;
        if (!reinstall) Servers.Add(placeholder);
        if (reinstall)
        {
            _supervisor.Suspend(placeholder.Id);
            _supervisor.NotifyExpectedStop(placeholder.Id);
        }
        placeholder.AppendConsole($"Downloading {profile.Name}...");
        RequestSelection(placeholder);
        Status = $"Downloading {profile.Name}...";
        Task.Run(() => DownloadAndInstallAsync(profile, placeholder, reinstall, post));
    }

    public void PrimeAfterInstall(string id, Action<Action> post)
    {
        post(() => Status = $"Setting up {NameOf(id)} — generating config…");
        Task.Run(() =>
        {
            try
            {
                var events = new Core.Install.FileSystemConfigEvents();
                // If priming throws, a profile rescan is tried instead. The "ready" status is
                // posted either way.
                _controller.PrimeInstall(id, events, TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(90), () => Thread.Sleep(1500));
            }
            catch
            {
                try { _controller.RescanProfile(id); }
                catch { }
            }
            post(() => Status = $"{NameOf(id)} ready.");
        });
    }

    public void UpdateAttached(string id, Action<Action> post, string actor = "You")
    {
        string mode = SafeAcquireMode(id);
        // Download and manual modes update synchronously on the calling thread, without job
        // tracking or progress. Other modes run a Steam job that relaunches the server afterwards
        // if it was running when the update began.
        if (mode == "download" || mode == "manual")
        {
            var outcome = _controller.UpdateServer(id);
            post(() => Status = outcome.Message);
            return;
        }
        StartSteamJob(id, post, "Updating", "Updated", (i, onLine, ct) => _controller.UpdateServer(i, onLine, ct), SafeRunning(id), false, actor);
    }

    private string SafeAcquireMode(string id)
    {
        // Defaults to "steamcmd" when the mode can't be read.
        try { return _controller.AcquireModeFor(id); }
        catch { return "steamcmd"; }
    }

    public void Repair(string id, Action<Action> post)
    {
        var profile = _controller.CatalogProfileFor(id);
        // Download-acquired games are repaired by reinstalling them under the same id; others run
        // a Steam repair job.
        if (profile is not null && string.Equals(profile.Acquire, "download", StringComparison.OrdinalIgnoreCase))
        {
            InstallByDownload(profile, post, id);
            return;
        }
        StartSteamJob(id, post, "Repairing", "Repaired", (i, onLine, ct) => _controller.RepairServer(i, onLine, ct), SafeRunning(id), false, "You");
    }

    /// <summary>
    /// Cancels the live job's token. Without a cancel mark, its completion treats this as a pause.
    /// Does nothing when no job is live.
    /// </summary>
    public void PauseUpdate(string id)
    {
        if (_jobCts.TryGetValue(id, out var cts))
        {
            try
            {
                Status = "Pausing…";
                cts.Cancel();
            }
            catch { }
        }
    }

    public void ResumeUpdate(string id)
    {
        if (_resumeJob.TryGetValue(id, out var resume)) resume();
    }

    public void CancelUpdate(string id, Action<Action> post)
    {
        // With a live job, the mark and cancellation hand cleanup to the job's completion.
        // Otherwise the job is paused or absent, and its state is cleaned up here directly.
        _cancelledJobs.Add(id);
        if (_jobCts.TryGetValue(id, out var cts))
        {
            try
            {
                Status = "Cancelling…";
                cts.Cancel();
            }
            catch { }
            return;
        }

        _cancelledJobs.Remove(id);
        _resumeJob.Remove(id);
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row != null)
        {
            row.AppendConsole($"✕ Cancelled at {row.UpdateProgress:0}%.");
            row.IsPaused = false;
            row.IsUpdating = false;
        }
        _supervisor.Resume(id);
        _events.Append(id, Core.App.ServerEventKind.Update, "Cancelled");
        Refresh();
        Status = row == null ? "Cancelled." : $"Cancelled {row.Name} download.";
    }

    /// <summary>
    /// A row already mid-job is refused. The resume closure captures the same arguments with
    /// isResume set, so a resumed job still relaunches the server if it was running when the first
    /// run began.
    /// </summary>
    private void StartSteamJob(string id, Action<Action> post, string verb, string doneVerb,
        Func<string, Action<string>, CancellationToken, Core.Update.UpdateOutcome> job, bool wasRunning, bool isResume, string actor = "You")
    {
        var row = Servers.FirstOrDefault(r => r.Id == id);
        if (row == null || row.IsUpdating) return;

        var cts = new CancellationTokenSource();
        _jobCts[id] = cts;
        _resumeJob[id] = () => StartSteamJob(id, post, verb, doneVerb, job, wasRunning, true, actor);
        row.IsPaused = false;
        row.IsUpdating = true;
        row.DrainStatus = null;
        // The supervisor stays suspended until the job succeeds, fails or is cancelled; a pause
        // leaves it suspended.
        _supervisor.Suspend(id);

        if (!isResume)
        {
            if (wasRunning)
            {
                _supervisor.NotifyExpectedStop(id);
                _events.Append(id, Core.App.ServerEventKind.Stopped,
                    actor == "Supervisor" ? "Supervisor stopped the server to update" : "You stopped the server to update");
            }
            row.UpdateProgress = 0;
            _events.Append(id, Core.App.ServerEventKind.Update,
                actor == "Supervisor" ? "Supervisor started an auto-update" : $"You started {verb.ToLowerInvariant()} the server");
        }
        else
        {
            _events.Append(id, Core.App.ServerEventKind.Update, "Resumed the update");
        }

        row.AppendConsole(isResume ? $"— resuming {verb.ToLowerInvariant()} {row.Name}… —" : $"— {verb.ToLowerInvariant()} {row.Name}… —");
        Status = isResume ? $"Resuming {row.Name}…" : $"{verb} {row.Name}…";

        // lastOutput is written by the job and log tasks and read by the heartbeat, through
        // Volatile. beat cancels both side loops when the job ends.
        long lastOutput = Environment.TickCount64;
        var beat = new CancellationTokenSource();

        // Heartbeat: reassure the user while steamcmd goes quiet.
        Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await Task.Delay(15000, beat.Token);
                    // Checks every 15 seconds and prints the reassurance line when more than 20
                    // seconds passed with no output or progress.
                    if (Environment.TickCount64 - Volatile.Read(ref lastOutput) > 20000)
                        post(() =>
                        {
                            if (row.IsUpdating) row.AppendConsole("…still working (steamcmd is preallocating disk / verifying files)…");
                        });
                }
            }
            catch { }
        });

        // Tail steamcmd's console log for progress lines it doesn't print to stdout.
        string logPath = Path.Combine(_controller.LibraryRoot, "logs", "console_log.txt");
        // The reader starts at the log's current length, so only lines written during this job are
        // read. Only progress lines update the bar, and only while the row is still updating.
        var logReader = new Core.Steam.SteamConsoleLogReader(Core.Steam.SteamConsoleLogReader.LengthOf(logPath));
        Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await Task.Delay(1000, beat.Token);
                    foreach (var line in logReader.ReadNewLines(logPath))
                    {
                        if (OverallProgress(line) is double pct)
                        {
                            Volatile.Write(ref lastOutput, Environment.TickCount64);
                            post(() =>
                            {
                                if (row.IsUpdating) row.UpdateProgress = Math.Max(row.UpdateProgress, pct);
                            });
                        }
                    }
                }
            }
            catch { }
        });

        Task.Run(() =>
        {
            try
            {
                var outcome = job(id, line =>
                {
                    Volatile.Write(ref lastOutput, Environment.TickCount64);
                    post(() =>
                    {
                        if (IsSteamcmdChrome(line)) return;
                        row.AppendConsole(line);
                        if (OverallProgress(line) is double pct)
                            row.UpdateProgress = Math.Max(row.UpdateProgress, pct);
                        if (line.Contains("Success! App", StringComparison.OrdinalIgnoreCase))
                        {
                            row.UpdateProgress = 100;
                            row.AppendConsole(line.Contains("already up to date", StringComparison.OrdinalIgnoreCase) ? "✓ Already up to date." : "✓ Update complete.");
                        }
                    });
                }, cts.Token);
                beat.Cancel();
                post(() =>
                {
                    // The cancel mark is removed first, so it is consumed even when the job
                    // succeeded despite the cancellation, in which case the success branch runs.
                    if (_cancelledJobs.Remove(id) && cts.IsCancellationRequested && !outcome.Succeeded)
                    {
                        row.IsUpdating = false;
                        row.IsPaused = false;
                        row.AppendConsole($"✕ Cancelled at {row.UpdateProgress:0}%.");
                        _events.Append(id, Core.App.ServerEventKind.Update, "Cancelled");
                        Status = $"Cancelled {row.Name} download.";
                        _supervisor.Resume(id);
                        _resumeJob.Remove(id);
                        _jobCts.Remove(id);
                        cts.Dispose();
                        Refresh();
                        return;
                    }
                    // Cancellation without a cancel mark is a pause: the resume action stays, the
                    // supervisor stays suspended, and the bar keeps its percentage.
                    if (cts.IsCancellationRequested && !outcome.Succeeded)
                    {
                        row.IsUpdating = false;
                        row.IsPaused = true;
                        row.AppendConsole($"‖ Paused at {row.UpdateProgress:0}%. Click ▶ Paused to resume.");
                        _events.Append(id, Core.App.ServerEventKind.Update, "Paused");
                        Status = $"Paused {row.Name} update.";
                        _jobCts.Remove(id);
                        cts.Dispose();
                        return;
                    }

                    // Success and failure both resume the supervisor and clear job state before
                    // branching.
                    _supervisor.Resume(id);
                    row.IsUpdating = false;
                    row.IsPaused = false;
                    _resumeJob.Remove(id);
                    _jobCts.Remove(id);
                    cts.Dispose();
                    if (outcome.Succeeded)
                    {
                        // Refresh runs before MarkUpToDate, so the installed build copied into
                        // LatestVersion is the new one.
                        Refresh();
                        MarkUpToDate(id);
                        Status = $"{doneVerb} {row.Name}.";
                        _events.Append(id, Core.App.ServerEventKind.Update,
                            string.IsNullOrEmpty(row.InstalledVersion) || row.InstalledVersion == "—" ? doneVerb : $"{doneVerb} — now on build {row.InstalledVersion}");
                        _ = RefreshIconAsync(row);
                        if (wasRunning) LaunchAttached(id, post, actor);
                    }
                    else
                    {
                        // A failure starts the 30-minute auto-update cooldown for this id.
                        _autoUpdateCooldownUntil[id] = DateTime.UtcNow + AutoUpdateFailCooldown;
                        Status = outcome.Message;
                        _events.Append(id, Core.App.ServerEventKind.Update, $"Update failed: {outcome.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                beat.Cancel();
                post(() =>
                {
                    _supervisor.Resume(id);
                    row.IsUpdating = false;
                    row.IsPaused = false;
                    _cancelledJobs.Remove(id);
                    _resumeJob.Remove(id);
                    _jobCts.Remove(id);
                    cts.Dispose();
                    _autoUpdateCooldownUntil[id] = DateTime.UtcNow + AutoUpdateFailCooldown;
                    Status = ex.Message;
                    _events.Append(id, Core.App.ServerEventKind.Update, $"Update failed: {ex.Message}");
                });
            }
        });
    }

    /// <summary>
    /// Drops SteamCMD boilerplate and known harmless noise, matched case-insensitively after
    /// leading whitespace is trimmed.
    /// </summary>
    private static bool IsSteamcmdChrome(string line)
    {
        string t = line.TrimStart();
        return t.StartsWith("Redirecting stderr", StringComparison.OrdinalIgnoreCase)
               || t.StartsWith("Logging directory:", StringComparison.OrdinalIgnoreCase)
               || t.Contains("Checking for available updates", StringComparison.OrdinalIgnoreCase)
               || t.Contains("] Verifying installation", StringComparison.OrdinalIgnoreCase)
               || t.StartsWith("Steam Console Client", StringComparison.OrdinalIgnoreCase)
               || t.Contains("type 'quit' to exit", StringComparison.OrdinalIgnoreCase)
               || t.Contains("didn't shutdown cleanly", StringComparison.OrdinalIgnoreCase)
               || t.Contains("marked exited, but we could not immediately join", StringComparison.OrdinalIgnoreCase)
               || t.Contains("(0x0) unknown", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps phase percentages onto one bar: downloading covers 0–80 and the verify, commit,
    /// validate or stage phases cover 80–100. Example: "downloading, progress: 50.00" gives 40, and
    /// "verifying, progress: 50" gives 90.
    /// </summary>
    private static double? OverallProgress(string line)
    {
        var m = System.Text.RegularExpressions.Regex.Match(line, @"progress:\s*([\d.]+)");
        if (!m.Success || !double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double pct))
            return null;
        pct = Math.Clamp(pct, 0, 100);
        string lower = line.ToLowerInvariant();
        // The late-phase words are checked first, so a line that also mentions downloading is
        // placed in the 80–100 band. A line with a percentage but none of the words yields null.
        if (lower.Contains("verifying") || lower.Contains("committing") || lower.Contains("validating") || lower.Contains("staging"))
            return 80 + pct * 0.2;
        if (lower.Contains("downloading"))
            return pct * 0.8;
        return null;
    }

    public void InstallAttached(string id, Action<Action> post)
    {
        var profile = _controller.CatalogProfileFor(id);
        if (profile is not null && string.Equals(profile.Acquire, "download", StringComparison.OrdinalIgnoreCase))
        {
            InstallByDownload(profile, post, id);
            return;
        }
        if (profile is not null && string.Equals(profile.Acquire, "manual", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(profile.GetServerUrl))
            {
                try
                {
                    // Opens the profile's download page through the shell; a failure to open it is
                    // ignored.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(profile.GetServerUrl) { UseShellExecute = true });
                }
                catch { }
            }
            Status = $"{profile.Name} installs from its own download. Use \"Add a Game\", then the folder option.";
            return;
        }
        // A fresh Steam install has nothing running, so wasRunning is false and nothing is
        // launched afterwards.
        StartSteamJob(id, post, "Installing", "Installed", (i, onLine, ct) => _controller.UpdateServer(i, onLine, ct), false, false, "You");
    }

    public IReadOnlyList<Core.Scheduling.ScheduledTask> Schedules(string serverId) => _controller.Schedules(serverId);

    public Core.Scheduling.ScheduledTask AddSchedule(Core.Scheduling.ScheduledTask task) => _controller.AddSchedule(task);

    public void UpdateSchedule(Core.Scheduling.ScheduledTask task) => _controller.UpdateSchedule(task);

    public void DeleteSchedule(string taskId) => _controller.DeleteSchedule(taskId);

    public Task RunScheduleNowAsync(string taskId) => _controller.RunScheduleNowAsync(taskId);

    public string DescribeTrigger(Core.Scheduling.ScheduleTrigger trigger) => Core.Scheduling.ScheduleText.Describe(trigger);

    /// <summary>
    /// Shows the last run in local time, or "Never".
    /// </summary>
    public string LastRunText(Core.Scheduling.ScheduledTask task) =>
        task.LastRunUtc is { } last ? last.ToLocalTime().ToString("MMM d, HH:mm") : "Never";

    public string NextRunText(Core.Scheduling.ScheduledTask task)
    {
        if (!task.Enabled) return "Disabled";
        // A task that has never run counts from one tick before now. A disabled task shows
        // "Disabled", and no next due time shows a dash.
        var from = task.LastRunUtc ?? DateTime.UtcNow.AddTicks(-1);
        var next = Core.Scheduling.ScheduleCalculator.NextDue(task, from, TimeZoneInfo.Local);
        return next is { } due ? due.ToLocalTime().ToString("MMM d, HH:mm") : "—";
    }

    public IReadOnlyList<ServerRowViewModel> ShelfOrder()
    {
        // Ids the ordering returns with no matching row are dropped.
        var order = Core.Shelf.ShelfOrdering.Order(
            Servers.Select(r => new Core.Shelf.ShelfEntry(r.Id, r.IsRunning, LastPlayedUtcFor(r.Id))).ToList());
        var byId = Servers.ToDictionary(r => r.Id);
        return order.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
    }

    /// <summary>
    /// The last-played time is the newest Started event in the server's log, or null when it has
    /// never started.
    /// </summary>
    private DateTime? LastPlayedUtcFor(string id)
    {
        var events = _events.Read(id);
        for (int i = events.Count - 1; i >= 0; i--)
            if (events[i].Kind == Core.App.ServerEventKind.Started) return events[i].TimestampUtc;
        return null;
    }

    public async Task ResolveShelfArtAsync(ServerRowViewModel row)
    {
        // Boxart is fetched once per row and skipped for rows without an app id. Failures leave
        // BoxArt null, so a later call retries.
        if (row.BoxArt is not null || row.AppId <= 0) return;
        try
        {
            var art = await _icons.GetBoxartAsync(ArtAppIdFor(row.AppId));
            if (art is not null) row.BoxArt = art;
        }
        catch { }
    }

    private int ArtAppIdFor(int appId) => _controller.ArtAppIdFor(appId);

    private static readonly Microsoft.UI.Xaml.Media.Brush SyncGreen = SolidBrush(91, 163, 43);
    private static readonly Microsoft.UI.Xaml.Media.Brush SyncAmber = SolidBrush(224, 168, 58);
    private static readonly Microsoft.UI.Xaml.Media.Brush SyncGrey = SolidBrush(143, 152, 160);
    /// <summary>
    /// How long a failed Steam job blocks supervised auto-updates for that server.
    /// </summary>
    private static readonly TimeSpan AutoUpdateFailCooldown = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Shared by all instances, with a ten-minute per-request timeout instead of HttpClient's
    /// default.
    /// </summary>
    private static readonly HttpClient DownloadHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// How long a new run must keep the same handle and stay running before its boot is confirmed.
    /// </summary>
    private static readonly TimeSpan BootConfirmDelay = TimeSpan.FromSeconds(45);
}
