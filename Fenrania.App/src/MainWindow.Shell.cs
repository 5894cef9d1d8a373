using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Fenrania.App.Services;
using Fenrania.App.ViewModels;
using Fenrania.App.Views;
using Fenrania.Core.Commands;
using Fenrania.Core.Mods;
using Fenrania.Core.Storage;
using Fenrania.Core.Workspace;

namespace Fenrania.App;

/// <summary>
/// The window's construction and lifetime: composition, timers, tray and close, the window-wide
/// commands, account prompts, the command palette, top navigation and the downloads panel.
/// </summary>
public sealed partial class MainWindow
{
    private static readonly TimeSpan AccountActivateRefreshDebounce = TimeSpan.FromMinutes(5);
    // The account pages the upgrade, billing and renew links open (the same as AccountView's).
    private const string PricingUrl = "https://vendor.example/pricing";
    private const string AccountUrl = "https://vendor.example/account";
    private DateTime _lastAccountRefreshUtc;
    private readonly ModInstaller _modInstaller = new();
    private readonly ModManifest _modManifest;
    private readonly WorkspaceSectionStore _sections;
    private readonly Dictionary<CommandDefinition, Action> _paletteActions = new();
    private string _lastVmStatus = "";
    private string _downloadsShown = "";

    public MainViewModel Vm { get; }

    public ObservableCollection<PaletteCommandRow> PaletteResults { get; } = new();

    public ICommand PublicAddressCommand { get; }
    public ICommand FirewallCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand StartupCommand { get; }
    public ICommand QuitCommand { get; }

    public MainWindow()
    {
        InitializeComponent();
        // Build takes the data-folder lock first; a second instance gets DataDirInUseException,
        // which App.OnLaunched reports, so nothing here catches it.
        var (controller, supervisor, steam, account, overLimit, remote, appUpdate, scheduler) = Composition.Build();
        _account = account;
        _overLimit = overLimit;
        _remoteSupervisor = remote;
        _appUpdate = appUpdate;
        (_schedulerHost, _schedulerTick) = scheduler;
        _workshopInstaller = new WorkshopInstaller(steam);
        var dataDir = ServerStore.DefaultDataDir();
        _modManifest = new ModManifest(dataDir);
        _sections = new WorkspaceSectionStore(dataDir);
        _storeQuery = new ModQuery();

        Vm = new MainViewModel(controller, supervisor, account);
        PublicAddressCommand = Command(CopyPublicAddress);
        FirewallCommand = Command(() => { Vm.EnsureFirewallAll(); StatusText.Text = Vm.Status; });
        OpenCommand = Command(() => { AppWindow.Show(); Activate(); });
        StartupCommand = Command(() => SetStartup(!StartupRegistration.IsEnabled));
        QuitCommand = Command(Quit);
        InitializeViewBindings();
        _downloadQueue = new ModDownloadQueue(this, dataDir);

        _overLimit.Changed += UpdateOverLimitBanner;
        _overLimit.Suspended += ShowSuspendedNotice;
        _overLimit.SetRunningServersProvider(Vm.GetRunningServersForOverLimit);
        Vm.SelectionRequested += row => { ShowView(null); ServerList.SelectedItem = row; };
        Vm.InstallFailed += ShowInstallFailed;
        // A scheduled start, stop or restart happens off the UI thread; the row follows it there.
        _schedulerHost.ServerActed += id => Post(() => Vm.RefreshAfterSchedulerAction(id, Post));
        Vm.EventAppended += id => DispatcherQueue.TryEnqueue(() =>
        {
            if (Vm.SelectedServer?.Id == id && EventsPanel.Visibility == Visibility.Visible) PopulateEvents();
        });
        Activated += (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated) return;
            MaybeRefreshAccountOnActivate();
            // The first version and app-update check waits for the window to be up.
            if (!_initialCheckStarted) { _initialCheckStarted = true; _ = CheckUpdatesAsync(); }
        };
        AppWindow.Closing += OnClosing;

        _healthTimer = Timer(TimeSpan.FromSeconds(5), OnHealthTick);
        _statusTimer = Timer(TimeSpan.FromSeconds(1), OnStatusTick);
        _updateTimer = Timer(TimeSpan.FromMinutes(30), () => _ = CheckUpdatesAsync());
        _overLimitTimer = Timer(TimeSpan.FromMinutes(1), () => { _overLimit.Evaluate(); UpdateOverLimitBanner(); });

        Vm.AdoptRunningServers(Post);
        Vm.ReconcileLifecycleOnStartup();
        Vm.StartFirstRunScanIfEmpty(Post);
        Vm.EnsureSteamLogoAsync(Post);
        _ = Vm.LoadCachedIconsAsync();
        _ = _account.StartupSilentLoginAsync();
        _overLimit.Evaluate();
        // Composition leaves these two unstarted until the UI is ready.
        _schedulerTick.Start();
        _remoteSupervisor.Start();
        if (Vm.UseRedesignedWindow) ShowRedesign(true);
        RefreshDownloadsPanel();
    }

    /// <summary>Runs a view-model callback on the UI thread.</summary>
    private void Post(Action a) => DispatcherQueue.TryEnqueue(() => a());

    private static ICommand Command(Action run)
    {
        var command = new XamlUICommand();
        command.ExecuteRequested += (_, _) => run();
        return command;
    }

    private DispatcherQueueTimer Timer(TimeSpan every, Action tick)
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = every;
        timer.Tick += (_, _) => tick();
        timer.Start();
        return timer;
    }

    private void OnHealthTick()
    {
        Vm.ReconcileHosting();
        Vm.SampleRunningHealth();
        Vm.TickDrains(Post);
        Vm.HeartbeatTick();
        Vm.NotifySyncStatus();
        _ = Vm.PollPlayersAsync(Post);
    }

    /// <summary>Shows what the view model reports, and follows a running-state change in the open settings or mods tab.</summary>
    private void OnStatusTick()
    {
        // Only a new view-model status replaces the line, so the window's own messages stay up.
        if (Vm.Status != _lastVmStatus) StatusText.Text = _lastVmStatus = Vm.Status;
        RefreshDownloadsPanel();
        if (Vm.SelectedServer is not { } sel) return;
        if (_configServerId == sel.Id && _configRunningState is { } was && was != sel.IsRunning)
        {
            PopulateConfig(sel.Id, sel.Name);
            // The row's state, not the config's: a simulated row runs where the launcher says it
            // doesn't, and would otherwise redraw the settings (and drop edits) on every tick.
            _configRunningState = sel.IsRunning;
        }
        if (ModsPanel.Visibility == Visibility.Visible && _modsTabRunningState != sel.IsRunning)
        {
            _modsTabRunningState = sel.IsRunning;
            _ = PopulateManagerAsync();
        }
    }

    /// <summary>Latest versions for the servers, port checks, and a staged app update.</summary>
    private async Task CheckUpdatesAsync()
    {
        if (_remoteCheckRunning) return;
        _remoteCheckRunning = true;
        try
        {
            await Vm.RefreshRemoteAsync(Post);
            await Vm.VerifyPortForwardingAsync(Post);
            if (await _appUpdate.CheckAndStageAsync()) UpdateReadyLink.Visibility = Visibility.Visible;
        }
        catch { /* offline or the feed is unreachable: the next tick tries again */ }
        finally { _remoteCheckRunning = false; }
    }

    private void OnUpdateReadyRestart(object sender, RoutedEventArgs e)
    {
        _reallyQuitting = true;
        // The updater ends the process without closing the window, so the clean exit is stamped here.
        Vm.MarkSessionClean();
        _appUpdate.RestartToUpdate();
    }

    /// <summary>Closing the window hides it to the tray; only Quit really closes it.</summary>
    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs e)
    {
        if (_reallyQuitting) return;
        e.Cancel = true;
        sender.Hide();
    }

    private void Quit()
    {
        _reallyQuitting = true;
        // Window.Close() doesn't raise AppWindow.Closing, so the shutdown work is done here.
        foreach (var timer in new[] { _healthTimer, _updateTimer, _statusTimer, _overLimitTimer }) timer.Stop();
        _schedulerTick.Stop();
        _remoteSupervisor.Stop();
        Vm.MarkSessionClean();
        Close();
    }

    private void CopyPublicAddress()
    {
        var address = Vm.SelectedServer?.PublicAddress ?? Vm.PublicIp;
        Clip.TryCopy(address);
        StatusText.Text = string.IsNullOrEmpty(address) ? "No public address found yet." : $"Copied {address}";
    }

    private void SetStartup(bool on)
    {
        StartupRegistration.SetEnabled(on);
        StartupToggle.IsChecked = OptionsStartupToggle.IsChecked = StartupRegistration.IsEnabled;
    }

    private void ToggleStartupMenu(object sender, RoutedEventArgs e) => SetStartup(OptionsStartupToggle.IsChecked);

    private void OnTrayMenuOpening(object sender, object e) => StartupToggle.IsChecked = StartupRegistration.IsEnabled;

    private void OnOptionsMenuOpening(object sender, object e)
    {
        OptionsStartupToggle.IsChecked = StartupRegistration.IsEnabled;
        OptionsRedesignToggle.IsChecked = Vm.UseRedesignedWindow;
    }

    private void ToggleRedesignMenu(object sender, RoutedEventArgs e)
    {
        Vm.SetUseRedesignedWindow(OptionsRedesignToggle.IsChecked);
        ShowRedesign(OptionsRedesignToggle.IsChecked);
    }

    /// <summary>The redesigned window covers the classic body; it is built the first time it is shown.</summary>
    private void ShowRedesign(bool on)
    {
        if (on && _redesignRoot is null) RedesignRoot.Children.Add(_redesignRoot = new RedesignRootView(Vm, _sections));
        RedesignRoot.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Account -------------------------------------------------------------------

    private async Task ShowLoginSplashAsync()
    {
        if (_accountDialogOpen) return;
        _accountDialogOpen = true;
        try { await new LoginSplash(_account) { XamlRoot = Content.XamlRoot }.ShowAsync(); }
        finally { _accountDialogOpen = false; }
    }

    /// <summary>Offers sign-in once per session, to a signed-out user, when a gated action or a first launch asks.</summary>
    private void MaybePromptSignIn(string reason)
    {
        if (_signInPrompted || Vm.IsSignedIn || !_account.IsPlatformConfigured) return;
        _signInPrompted = true;
        StatusText.Text = reason == "gated" ? "Sign in to see what your plan allows." : "Sign in to keep your servers in sync.";
        _ = ShowLoginSplashAsync();
    }

    private Task SignOutAsync()
    {
        _account.Logout();
        StatusText.Text = "Signed out.";
        return Task.CompletedTask;
    }

    private async void OnSignOut(object sender, RoutedEventArgs e) => await SignOutAsync();

    private void OnOpenAccountView(object sender, RoutedEventArgs e) => ShowAccountDialog();

    private void OnUpgradeClicked(object sender, RoutedEventArgs e) => OpenAccountPage(PricingUrl);

    private void OnManageBillingClicked(object sender, RoutedEventArgs e) => OpenAccountPage(AccountUrl);

    private void OnOverLimitRenewClicked(object sender, RoutedEventArgs e) => OpenAccountPage(AccountUrl);

    /// <summary>The plan may change in the browser, so the next activation refreshes it regardless of the debounce.</summary>
    private void OpenAccountPage(string url)
    {
        _forceAccountRefreshOnActivate = true;
        OpenInBrowser(url);
    }

    private void UpdateOverLimitBanner()
    {
        var state = _overLimit.CurrentState;
        OverLimitBanner.Visibility = state.Active ? Visibility.Visible : Visibility.Collapsed;
        if (!state.Active) return;
        var left = state.DeadlineUtc - DateTime.UtcNow;
        OverLimitBannerText.Text = (state.Reason == Fenrania.Core.Account.OverLimitReason.PlusLapse ? "Your Plus plan has lapsed. " : "")
            + "Your plan runs one server at a time — extra servers stop in "
            + (left <= TimeSpan.Zero ? "moments" : left.TotalHours >= 1 ? $"{(int)left.TotalHours}h {left.Minutes}m" : $"{Math.Max(1, (int)left.TotalMinutes)}m")
            + ". Choose which to keep, or renew.";
    }

    private async void OnChooseWhichToKeep(object sender, RoutedEventArgs e)
    {
        if (_keepDialogOpen) return;
        _keepDialogOpen = true;
        try
        {
            var running = Vm.GetRunningServersForOverLimit();
            if (running.Count == 0) return;
            var keep = await new KeepServerDialog { XamlRoot = Content.XamlRoot }.PickAsync(running, _overLimit.CurrentState.KeepServerId,
                id => Vm.Servers.FirstOrDefault(r => r.Id == id)?.Name ?? id);
            if (keep is not null) _overLimit.SetChosenKeep(keep);
        }
        finally { _keepDialogOpen = false; }
    }

    // ---- Navigation ----------------------------------------------------------------

    /// <summary>Shows one of the full-page views over the game view, or none (null) to show the game view.</summary>
    private void ShowView(FrameworkElement? view)
    {
        foreach (var page in new FrameworkElement[] { HomePanel, PulsePanel, ModsView, DownloadsView })
            page.Visibility = page == view ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnGoHome(object sender, RoutedEventArgs e)
    {
        ShowView(HomePanel);
        _homeRendered = false;
        _ = RenderHomeAsync();
    }

    private void OnGoGame(object sender, RoutedEventArgs e) => ShowView(null);

    private void OnGoPulse(object sender, RoutedEventArgs e)
    {
        ShowView(PulsePanel);
        PulseContent.Children.Clear();
        foreach (var row in Vm.ReadGlobalLifecycle().Take(200))
            PulseContent.Children.Add(EventLine(row.TimestampUtc, row.Kind, (row.ServerName is null ? "" : row.ServerName + " · ") + row.Message));
    }

    private async void OnGoMods(object sender, RoutedEventArgs e)
    {
        ShowView(ModsView);
        try
        {
            await EnsureStoreWebAsync();
            if (_storeGameKey is null) await PopulateStoreAsync(null);
            else await RenderCurrentStorePageAsync();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void OnExpandDownloads(object sender, RoutedEventArgs e) => ShowView(DownloadsView);

    private void OnMinimizeDownloads(object sender, RoutedEventArgs e) => ShowView(null);

    // ---- First run -----------------------------------------------------------------

    private void OnDismissFirstRun(object sender, RoutedEventArgs e) => Vm.DismissFirstRunPanel();

    private void OnAddAllFirstRun(object sender, RoutedEventArgs e)
    {
        Vm.AddAllFirstRunFindings();
        StatusText.Text = Vm.Status;
    }

    private async void OnFirstRunPickAGame(object sender, RoutedEventArgs e)
    {
        Vm.DismissFirstRunPanel();
        await OpenAddGameDialogAsync(null);
    }

    private async void OnAddGame(object sender, RoutedEventArgs e) => await OpenAddGameDialogAsync(null);

    // ---- Command palette -----------------------------------------------------------

    private void OnOpenPaletteAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        BuildPaletteCommands();
        PaletteBox.Text = "";
        ShowPaletteResults();
        PaletteOverlay.Visibility = Visibility.Visible;
        PaletteBox.Focus(FocusState.Programmatic);
    }

    /// <summary>The commands are built from the live server list each time the palette opens.</summary>
    private void BuildPaletteCommands()
    {
        _paletteActions.Clear();
        void Add(string title, string category, Action run) => _paletteActions[new CommandDefinition(title, category)] = run;
        foreach (var row in Vm.Servers.ToList())
        {
            Add("Open " + row.Name, "Server", () => { ShowView(null); ServerList.SelectedItem = row; });
            // Through the primary button, so a start keeps the plan's one-server rule as a click does.
            if (row.IsInstalled && !row.IsUpdating)
                Add(row.PrimaryActionText + " " + row.Name, "Server", () =>
                {
                    ServerList.SelectedItem = row;
                    OnPrimaryAction(this, new RoutedEventArgs());
                });
            Add("Launch options of " + row.Name, "Server", () => { ServerList.SelectedItem = row; OpenConfigPanel(row); });
        }
        Add("Add game", "App", () => _ = OpenAddGameDialogAsync(null));
        Add("Home", "Go to", () => OnGoHome(this, new RoutedEventArgs()));
        Add("Pulse", "Go to", () => OnGoPulse(this, new RoutedEventArgs()));
        Add("Mods", "Go to", () => OnGoMods(this, new RoutedEventArgs()));
        Add("Downloads", "Go to", () => ShowView(DownloadsView));
        Add("Copy public address", "App", CopyPublicAddress);
        Add("Allow connections (firewall)", "App", () => FirewallCommand.Execute(null));
        Add("Quit", "App", Quit);
    }

    private void ShowPaletteResults()
    {
        PaletteResults.Clear();
        foreach (var command in CommandPalette.Search(_paletteActions.Keys.ToList(), PaletteBox.Text))
            PaletteResults.Add(new PaletteCommandRow(command));
        PaletteList.SelectedIndex = PaletteResults.Count > 0 ? 0 : -1;
    }

    private void RunPaletteCommand(PaletteCommandRow? row)
    {
        if (row is null) return;
        PaletteOverlay.Visibility = Visibility.Collapsed;
        if (_paletteActions.TryGetValue(row.Command, out var run)) run();
    }

    private void OnPaletteTextChanged(object sender, TextChangedEventArgs e) => ShowPaletteResults();

    private void OnPaletteKeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Escape: PaletteOverlay.Visibility = Visibility.Collapsed; break;
            case Windows.System.VirtualKey.Enter: RunPaletteCommand(PaletteList.SelectedItem as PaletteCommandRow); break;
            case Windows.System.VirtualKey.Down: PaletteList.SelectedIndex = Math.Min(PaletteList.SelectedIndex + 1, PaletteResults.Count - 1); break;
            case Windows.System.VirtualKey.Up: PaletteList.SelectedIndex = Math.Max(PaletteList.SelectedIndex - 1, 0); break;
            default: return;
        }
        e.Handled = true;
    }

    private void OnPaletteResultClicked(object sender, ItemClickEventArgs e) => RunPaletteCommand(e.ClickedItem as PaletteCommandRow);

    private void OnPaletteScrimTapped(object sender, TappedRoutedEventArgs e) => PaletteOverlay.Visibility = Visibility.Collapsed;

    // A tap inside the palette must not reach the scrim behind it, which would close it.
    private void OnPaletteSurfaceTapped(object sender, TappedRoutedEventArgs e) => e.Handled = true;

    // ---- Downloads -----------------------------------------------------------------

    /// <summary>
    /// Active rows are the game installs and updates in progress; history is the mod downloads
    /// ledger. The lists are rebuilt only when their text changes, so buttons stay put between ticks.
    /// </summary>
    private void RefreshDownloadsPanel()
    {
        var active = Vm.Servers.Where(r => r.IsUpdating || r.IsPaused)
            .Select(r => new DownloadRowView(r.Id, $"{r.Name} — {(r.IsPaused ? "paused" : $"{r.UpdateProgress:0}%")}")).ToList();
        var history = _downloadQueue.History.Read()
            .Select(h => new DownloadRowView(h.ServerId, $"{h.Title} {h.Version} → {h.ServerName}{(h.Error is null ? "" : " — failed: " + h.Error)}")).ToList();
        var shown = string.Join("\n", active.Select(r => r.Title)) + "\0" + string.Join("\n", history.Select(r => r.Title));
        if (shown == _downloadsShown) return;
        _downloadsShown = shown;
        ActiveDownloadsList.ItemsSource = ActiveDownloadsListExpanded.ItemsSource = active;
        DownloadHistoryList.ItemsSource = DownloadHistoryListExpanded.ItemsSource = history;
        NoActiveDownloadsText.Visibility = NoActiveDownloadsTextExpanded.Visibility = active.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NoDownloadHistoryText.Visibility = NoDownloadHistoryTextExpanded.Visibility = history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DownloadsBadge.Visibility = active.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        DownloadsBadgeText.Text = active.Count.ToString();
        // A new download makes the button grow briefly, so the user sees where it went.
        if (active.Count > (_lastActiveDownloadCount ?? active.Count))
        {
            DownloadsButtonScale.ScaleX = DownloadsButtonScale.ScaleY = 1.25;
            var shrink = DispatcherQueue.CreateTimer();
            shrink.Interval = TimeSpan.FromMilliseconds(250);
            shrink.IsRepeating = false;
            shrink.Tick += (_, _) => DownloadsButtonScale.ScaleX = DownloadsButtonScale.ScaleY = 1;
            shrink.Start();
        }
        _lastActiveDownloadCount = active.Count;
    }

    private void OnDownloadRowPause(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not DownloadRowView { ServerId: { } id }) return;
        var row = Vm.Servers.FirstOrDefault(r => r.Id == id);
        if (row is null) return;
        if (row.IsPaused) Vm.ResumeUpdate(id); else Vm.PauseUpdate(id);
        StatusText.Text = Vm.Status;
        RefreshDownloadsPanel();
    }

    private void OnClearDownloadHistory(object sender, RoutedEventArgs e)
    {
        _downloadQueue.History.Clear();
        RefreshDownloadsPanel();
    }
}
