/*
 * Drives the selected server's detail area of the main window. A sidebar selection becomes
 * Vm.SelectedServer, re-attaches the console to that row and refills only the tab panels that are
 * on screen; OnSelectTab fills the others when they are opened. Menu and button handlers act on
 * Vm.SelectedServer, mostly through OnSelected or OnSelectedAsync, and then copy Vm.Status into
 * StatusText. PopulateConfig stores the server id and the launch-options inputs in fields that
 * OnSaveSettings and OnSaveConfig read, so it has to run before either save does anything. Console
 * and run updates are queued on the window's DispatcherQueue.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Fenrania.App.Services;
using Fenrania.App.ViewModels;
using Fenrania.Core.App;
using Fenrania.Core.Config;
using Fenrania.Core.Console;
using Fenrania.Core.Scheduling;

namespace Fenrania.App;

/// <summary>
/// The game view of the selected server: the sidebar list, the server's menus and actions, and
/// the Console, Basic, Advanced, Events, Mods and Schedules tabs, plus the launch-options panel.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// The row whose PropertyChanged FollowSelectedRuns has subscribed to; it is kept so the
    /// handler can be detached when the selection moves on.
    /// </summary>
    private ServerRowViewModel? _runsRow;
    /// <summary>
    /// True from the moment OnConsoleLinesChanged queues a redraw until RedrawConsole starts, so
    /// further line changes in between queue nothing more.
    /// </summary>
    private bool _consoleRedrawQueued;

    // ---- Sidebar -------------------------------------------------------------------

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => Vm.SearchText = SearchBox.Text;

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A group header only folds its group (OnServerItemClick); the detail stays on the last server.
        if (ServerList.SelectedItem is GroupHeaderViewModel) return;
        // A cleared list clears the view model's selection too, then stops before the console or
        // any tab is touched.
        var row = ServerList.SelectedItem as ServerRowViewModel;
        Vm.SelectedServer = row;
        if (row is null) return;
        // Post is handed over so work that finishes off the UI thread can report back through it,
        // as OnUninstall does with its console lines.
        Vm.EnsureArtForSelected(Post);
        ShowView(null);
        // The console is re-attached even while its tab is hidden, so the Console tab already
        // shows the new row when it is opened.
        AttachConsole(row);
        // Only panels on screen are refilled now; a hidden tab is filled by OnSelectTab when
        // opened, so switching servers reads no config or events that nobody sees.
        if (BasicPanel.Visibility == Visibility.Visible || AdvancedPanel.Visibility == Visibility.Visible || _configOpen) PopulateConfig(row.Id, row.Name);
        if (EventsPanel.Visibility == Visibility.Visible) PopulateEvents();
        if (SchedulesPanel.Visibility == Visibility.Visible) PopulateSchedules();
        // The Mods manager load is started without being awaited, so the selection handler returns
        // at once.
        if (ModsPanel.Visibility == Visibility.Visible) _ = PopulateManagerAsync();
    }

    private void OnServerItemClick(object sender, ItemClickEventArgs e)
    {
        // A click on the server that is already selected raises no SelectionChanged, so this click
        // is what brings the game view back in that case.
        if (e.ClickedItem is GroupHeaderViewModel header) Vm.ToggleGroupCollapse(header.GroupId);
        else ShowView(null);
    }

    /// <summary>The shared server menu acts on the selection, so a right-click selects its row first.</summary>
    private void OnServerItemRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Setting SelectedItem runs OnSelectionChanged, so the detail and Vm.SelectedServer move
        // to the right-clicked row before the menu acts on it.
        if (((FrameworkElement)sender).DataContext is ServerRowViewModel row) ServerList.SelectedItem = row;
    }

    /// <summary>Shows only the entries that apply to the selected server's state.</summary>
    private void OnServerMoreMenuOpening(object sender, object e)
    {
        // Without a selection the entries keep whatever visibility they had the last time the menu
        // opened.
        if (Vm.SelectedServer is not { } s) return;
        static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
        // For a server with a data profile that isn't installed, Backup, Restore, Wipe and the
        // separator show, while Rescan, Uninstall and Repair stay collapsed.
        var hasData = Vm.HasDataProfile(s.Id);
        BackupMenuItem.Visibility = RestoreMenuItem.Visibility = WipeMenuItem.Visibility = Show(hasData);
        RescanMenuItem.Visibility = UninstallMenuItem.Visibility = RepairMenuItem.Visibility = Show(s.IsInstalled);
        // The separator goes with the maintenance group above it.
        MaintSeparator.Visibility = Show(hasData || s.IsInstalled);
        DeleteInstanceMenuItem.Visibility = Show(s.IsGroupChild);
        SimMenuItem.Text = s.Simulated ? "Stop simulating" : "Simulate";
    }

    /// <summary>
    /// The delta is the movement since the last event and is negative when dragging left; for
    /// example ActualWidth 300 and delta +40 gives 340, unless that exceeds SidebarMaxWidth.
    /// </summary>
    private void OnSidebarResize(object sender, ManipulationDeltaRoutedEventArgs e) =>
        SidebarColumn.Width = new GridLength(Math.Clamp(SidebarColumn.ActualWidth + e.Delta.Translation.X, SidebarMinWidth, SidebarMaxWidth));

    // Whole pixels keep the list's text crisp once the drag ends.
    private void OnSidebarResizeDone(object sender, ManipulationCompletedRoutedEventArgs e) =>
        SidebarColumn.Width = new GridLength(Math.Round(SidebarColumn.ActualWidth));

    /// <summary>Keeps the CPU, memory, build, version and player runs on the selected server's values.</summary>
    private void FollowSelectedRuns()
    {
        // The handler reacts only to SelectedServer changes and moves the row subscription to the
        // newly selected row.
        Vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.SelectedServer)) return;
            // Detaching the previous row stops its changes from queuing refreshes; since
            // OnRunsRowChanged reads _runsRow rather than its sender, the runs would still show
            // the current row either way.
            if (_runsRow is not null) _runsRow.PropertyChanged -= OnRunsRowChanged;
            _runsRow = Vm.SelectedServer;
            if (_runsRow is not null) _runsRow.PropertyChanged += OnRunsRowChanged;
            // Called with nulls straight away, so the runs switch to the new row's values, or to
            // blanks, without waiting for that row's next change.
            OnRunsRowChanged(null, null);
        };
    }

    /// <summary>
    /// Queued on the window's DispatcherQueue so the Run updates happen on its thread whatever
    /// thread raised the change; the row is read when the work runs, so it reflects the latest
    /// selection.
    /// </summary>
    private void OnRunsRowChanged(object? sender, PropertyChangedEventArgs? e) => DispatcherQueue.TryEnqueue(() =>
    {
        var row = _runsRow;
        // With no selected row every run is set to an empty string.
        CpuRun.Text = row?.CpuText ?? "";
        MemRun.Text = row?.MemText ?? "";
        BuildIdRun.Text = row?.BuildIdValue ?? "";
        VersionNameRun.Text = row?.VersionName ?? "";
        PlayerRun.Text = row?.PlayerText ?? "";
    });

    // ---- Server menu and actions ---------------------------------------------------

    /// <summary>Runs an action on the selected server and shows the view model's status after it.</summary>
    private void OnSelected(Action<ServerRowViewModel> act)
    {
        // With no selection the action is skipped and the status line is left as it was.
        if (Vm.SelectedServer is not { } s) return;
        act(s);
        // The status is read after the action returns, so it reflects what the action just did.
        StatusText.Text = Vm.Status;
    }

    /// <summary>As <see cref="OnSelected"/>, for an action that completes later.</summary>
    private async Task OnSelectedAsync(Func<ServerRowViewModel, Task> act)
    {
        if (Vm.SelectedServer is not { } s) return;
        // The status is read only after the awaited action has completed.
        await act(s);
        StatusText.Text = Vm.Status;
    }

    private void OnRescan(object sender, RoutedEventArgs e) => OnSelected(s => Vm.RescanProfile(s.Id));

    private void OnRestartServer(object sender, RoutedEventArgs e) => OnSelected(s => Vm.RestartServer(s.Id));

    private void OnToggleManaged(object sender, RoutedEventArgs e) => OnSelected(s =>
    {
        // Refresh and NotifySyncStatus follow the flip so the list and the sync indicator reflect
        // the new managed state.
        Vm.SetManaged(s.Id, !s.IsManaged);
        Vm.Refresh();
        Vm.NotifySyncStatus();
    });

    private void OnSimulate(object sender, RoutedEventArgs e) => OnSelected(s => Vm.ToggleSimulation(s.Id, 3, 16));

    private void OnOpenPortsUpnp(object sender, RoutedEventArgs e) => OnSelected(s => Vm.OpenPortsUpnp(s.Id, Post));

    private void OnPortForwardHelp(object sender, RoutedEventArgs e) => ShowPortHelpDialog();

    private void OnResetName(object sender, RoutedEventArgs e) => OnSelected(s => Vm.ResetName(s.Id, Post));

    private async void OnAddInstance(object sender, RoutedEventArgs e) => await OnSelectedAsync(s => Vm.AddInstanceAsync(s.Id));

    private async void OnDuplicateInstance(object sender, RoutedEventArgs e) => await OnSelectedAsync(s => Vm.DuplicateInstanceAsync(s.Id));

    private async void OnSetCustomIcon(object sender, RoutedEventArgs e)
    {
        // This goes through SetCustomIconAsync rather than OnSelectedAsync, so the status line
        // isn't updated here.
        if (Vm.SelectedServer is { } s) await SetCustomIconAsync(s.Id);
    }

    private async void OnResetIcon(object sender, RoutedEventArgs e) => await OnSelectedAsync(s => Vm.RemoveCustomIconAsync(s.Id, Post));

    private async void OnResetHero(object sender, RoutedEventArgs e) => await OnSelectedAsync(s => Vm.RemoveCustomHeroAsync(s.Id, Post));

    private async void OnResetLogo(object sender, RoutedEventArgs e) => await OnSelectedAsync(s => Vm.ResetLogo(s.Id, Post));

    private void OnCopyLan(object sender, RoutedEventArgs e) => CopyAddress(Vm.SelectedServer?.LanAddress);

    private void OnCopyDns(object sender, RoutedEventArgs e) => CopyAddress(Vm.SelectedServer?.DnsAddress);

    private void OnCopyPublic(object sender, RoutedEventArgs e) => CopyAddress(Vm.SelectedServer?.PublicAddress);

    private void OnCopyInstallPath(object sender, RoutedEventArgs e) => CopyAddress(Vm.SelectedServer?.InstallPath);

    private void CopyAddress(string? text)
    {
        // A null or empty value, such as a server with no public address, copies nothing and
        // leaves the status unchanged.
        if (string.IsNullOrEmpty(text)) return;
        Clip.TryCopy(text);
        StatusText.Text = "Copied " + text;
    }

    // The banner's rounded corners don't clip an image, so the clip follows its size.
    private void OnHeroSizeChanged(object sender, SizeChangedEventArgs e) =>
        HeroBanner.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height) };

    /// <summary>The supervisor eye's glow breathes while the window lives; it is started once.</summary>
    private void OnSupervisorEyeLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again whenever the element re-enters the visual tree; the flag keeps a
        // second storyboard from starting.
        if (_eyePulseStarted) return;
        _eyePulseStarted = true;
        // One fade from 0.35 to 1 takes 1.6 seconds and AutoReverse brings it back, so each full
        // breath lasts 3.2 seconds and repeats forever.
        var pulse = new DoubleAnimation { From = 0.35, To = 1, Duration = TimeSpan.FromSeconds(1.6), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(pulse, SupervisorBloomEllipse);
        Storyboard.SetTargetProperty(pulse, "Opacity");
        var story = new Storyboard();
        story.Children.Add(pulse);
        story.Begin();
    }

    private async void OnUninstall(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedServer is not { } s) return;
        if (!await ConfirmAsync($"Uninstall {s.Name}?", "This deletes the installed game files. Saves and config are kept, and it stays in your library, ready to reinstall.", "Uninstall")) return;
        // Uninstall returns the starting status text, a value this handler ignores, and the work
        // to run, which takes a callback for console lines and returns the final status.
        var (starting, _, work) = Vm.Uninstall(s.Id);
        StatusText.Text = starting;
        // The work runs on the thread pool; each console line goes back through Post before it is
        // appended to the row, and a thrown exception's message replaces the status.
        try { StatusText.Text = await Task.Run(() => work(line => Post(() => s.AppendConsole(line)))); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        // The list is refreshed whether the work succeeded or threw, because the catch doesn't
        // return.
        Vm.Refresh();
    }

    private async void OnWipeServer(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedServer is not { } s) return;
        var eraseConfig = new CheckBox { Content = "Also reset its config" };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = "This erases the world and save state. Take a backup first if you may want it back.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(eraseConfig);
        if (!await ConfirmAsync($"Wipe {s.Name}?", panel, "Wipe")) return;
        // The checkbox is read only after the dialog closes; IsChecked is a nullable bool, so an
        // indeterminate state counts as unchecked.
        Vm.WipeServer(s.Id, eraseConfig.IsChecked == true);
        StatusText.Text = Vm.Status;
    }

    /// <summary>Lists the server's backups; the Restore button restores the chosen one after a confirmation.</summary>
    private async void OnRestore(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedServer is not { } s) return;
        // Only the backup labels are shown in the picker.
        var labels = Vm.ListBackups(s.Id).Select(b => b.Label).ToList();
        // With no backups there is no dialog at all, just a status message.
        if (labels.Count == 0) { StatusText.Text = $"No backups of {s.Name} yet."; return; }
        // The server id and the list are kept in fields for OnRestoreBackup, which is passed only
        // the sender and the event args.
        _restoreServerId = s.Id;
        // The first label starts selected so Restore always has a choice, and MaxHeight 320 makes
        // a long list scroll inside the dialog.
        _restoreList = new ListView { ItemsSource = labels, SelectionMode = ListViewSelectionMode.Single, MaxHeight = 320, SelectedIndex = 0 };
        if (await ConfirmAsync($"Restore {s.Name}", _restoreList, "Restore…")) OnRestoreBackup(sender, e);
    }

    private Task<bool> ConfirmAsync(string title, string text, string yes) =>
        ConfirmAsync(title, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = BodyFontSize }, yes);

    private async Task<bool> ConfirmAsync(string title, object content, string yes)
    {
        // WinUI needs XamlRoot set to show a ContentDialog, so it is taken from the window's
        // content; Close is the default button, so pressing Enter cancels rather than confirms.
        var dlg = new ContentDialog { XamlRoot = Content.XamlRoot, Style = (Style)Application.Current.Resources["SleekDialog"], Title = title, Content = content, PrimaryButtonText = yes, CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
        // Only the primary button counts as a yes; Cancel or any other dismissal returns false.
        return await dlg.ShowAsync() == ContentDialogResult.Primary;
    }

    // ---- Tabs ----------------------------------------------------------------------

    private void OnSelectTab(object sender, RoutedEventArgs e)
    {
        // A sender that isn't a Button gives null, which matches no tab, so every panel collapses.
        var clicked = sender as Button;
        // A tab only switches if it is listed here with its panel.
        var tabs = new (Button Tab, FrameworkElement Panel)[]
        {
            (TabConsole, ConsolePanel), (TabBasic, BasicPanel), (TabAdvanced, AdvancedPanel),
            (TabEvents, EventsPanel), (TabMods, ModsPanel), (TabSchedules, SchedulesPanel),
        };
        foreach (var (tab, panel) in tabs)
        {
            panel.Visibility = tab == clicked ? Visibility.Visible : Visibility.Collapsed;
            tab.FontWeight = tab == clicked ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
        }
        // Without a selection the clicked panel is shown but keeps whatever content it had.
        if (Vm.SelectedServer is not { } s) return;
        // The Console tab isn't refilled here because AttachConsole already keeps it on the
        // selected row; opening Mods records whether the server was running at that moment and
        // then starts the manager load without waiting for it.
        if (clicked == TabBasic || clicked == TabAdvanced) PopulateConfig(s.Id, s.Name);
        else if (clicked == TabEvents) PopulateEvents();
        else if (clicked == TabSchedules) PopulateSchedules();
        else if (clicked == TabMods) { _modsTabRunningState = s.IsRunning; _ = PopulateManagerAsync(); }
    }

    /// <summary>Gives the tabs the hero's room, or gives it back.</summary>
    private void OnToggleTabExpand(object sender, RoutedEventArgs e)
    {
        _tabExpanded = !_tabExpanded;
        DetailHeroRow.Visibility = _tabExpanded ? Visibility.Collapsed : Visibility.Visible;
        TabExpandIcon.Glyph = _tabExpanded ? "\uE73F" : "\uE740";
    }

    // ---- Console tab ---------------------------------------------------------------

    /// <summary>Follows the selected server's console lines and sets up the input for its console kind.</summary>
    private void AttachConsole(ServerRowViewModel row)
    {
        // Detaching from the previous row's collection stops that row's new lines from triggering
        // redraws of this console.
        if (_consoleSub is not null) _consoleSub.CollectionChanged -= OnConsoleLinesChanged;
        _consoleRow = row;
        _consoleSub = row.ConsoleLines;
        _consoleSub.CollectionChanged += OnConsoleLinesChanged;
        // An immediate redraw shows the lines the row already has, not just the ones added from
        // now on.
        OnConsoleLinesChanged(null, null);

        // The banner is rebuilt on each attach, so the banner buttons can call AttachConsole again
        // to replace it after a setup step.
        ConsoleBannerHost.Children.Clear();
        ConsoleTarget target;
        // If ConsoleTargetFor throws, the target becomes None, which leaves the input disabled.
        try { target = Vm.ConsoleTargetFor(row.Id); } catch { target = ConsoleTarget.None; }
        // Only a Stdin or Remote capability can take commands; both setup kinds still need the
        // banner step first.
        var usable = target.Capability is ConsoleCapabilityKind.Stdin or ConsoleCapabilityKind.Remote;
        ConsoleInputBox.IsEnabled = ConsoleSendButton.IsEnabled = usable;
        ConsoleInputBox.PlaceholderText = usable ? "Send a command…" : "This server has no console to send to yet.";
        if (target.Capability == ConsoleCapabilityKind.SetupEnableInConfig)
        {
            var enable = new Button { Content = "Enable RCON (applies on the next restart)" };
            enable.Click += (_, _) =>
            {
                var result = Vm.EnableConsoleRcon(row.Id);
                row.AppendConsole(result.Ok ? "— " + result.Message + " —" : "— RCON enable failed: " + result.Message + " —");
                // Re-attaching redraws the banner and input state, so an enable that took effect
                // drops the button.
                AttachConsole(row);
            };
            ConsoleBannerHost.Children.Add(enable);
        }
        else if (target.Capability == ConsoleCapabilityKind.SetupTokenFromGame)
        {
            var token = new TextBox { PlaceholderText = "Paste the server's API token" };
            var save = new Button { Content = "Save token" };
            // The token is trimmed before it is saved, then the console is re-attached so the new
            // capability is picked up.
            save.Click += (_, _) => { Vm.SetConsoleToken(row.Id, token.Text.Trim()); AttachConsole(row); };
            ConsoleBannerHost.Children.Add(token);
            ConsoleBannerHost.Children.Add(save);
        }
    }

    // The redraw rebuilds the whole text, so a burst of lines queues only one.
    private void OnConsoleLinesChanged(object? sender, NotifyCollectionChangedEventArgs? e)
    {
        // If 50 lines arrive before the dispatcher gets to the queued redraw, only the first one
        // queues it and all 50 appear in that single redraw.
        if (_consoleRedrawQueued) return;
        _consoleRedrawQueued = true;
        DispatcherQueue.TryEnqueue(RedrawConsole);
    }

    private void RedrawConsole()
    {
        // The flag is cleared first, so lines arriving during or after this redraw queue a new
        // one.
        _consoleRedrawQueued = false;
        if (_consoleRow is null) return;
        ConsoleBox.Text = string.Join("\n", _consoleRow.ConsoleLines);
        // The scroller is looked up once and cached; while the lookup still finds nothing, the
        // next redraw tries again.
        _consoleScroller ??= FindScroller(ConsoleBox);
        // Scrolling to ScrollableHeight puts the newest line in view; the nulls keep the
        // horizontal offset and the zoom as they are.
        _consoleScroller?.ChangeView(null, _consoleScroller.ScrollableHeight, null);
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer among root's descendants in child
    /// order; root itself is never checked.
    /// </summary>
    private static ScrollViewer? FindScroller(DependencyObject root)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (VisualTreeHelper.GetChild(root, i) is var child && (child as ScrollViewer ?? FindScroller(child)) is { } found) return found;
        return null;
    }

    private void OnConsoleInputKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Other keys pass through to the text box untouched.
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        // Marking Enter handled stops it from being processed further once it has sent the
        // command.
        e.Handled = true;
        SendConsoleCommand();
    }

    private void OnConsoleSendClick(object sender, RoutedEventArgs e) => SendConsoleCommand();

    private async void SendConsoleCommand()
    {
        // A null Text becomes an empty string, which counts as no command.
        var command = ConsoleInputBox.Text?.Trim() ?? "";
        // Nothing is sent when no console is attached or the command is blank, and the input keeps
        // its text in that case.
        if (_consoleRow is not { } row || command.Length == 0) return;
        // The echo goes in before the send, so the command appears above its reply.
        row.AppendConsole("> " + command);
        // The box is emptied before the await, so the next command can be typed while this one is
        // in flight.
        ConsoleInputBox.Text = "";
        try
        {
            var result = await Vm.SendConsoleCommandAsync(row.Id, command);
            // A reply text is shown whenever there is one; the error is shown only when there is
            // no text and the send failed, so a successful empty reply adds nothing.
            if (!string.IsNullOrEmpty(result.Text)) row.AppendConsole(result.Text);
            else if (!result.Ok) row.AppendConsole("— " + result.Error + " —");
        }
        catch (Exception ex) { row.AppendConsole("— failed to send: " + ex.Message + " —"); }
    }

    private void OnCopyConsole(object sender, RoutedEventArgs e) => Clip.TryCopy(ConsoleBox.Text);

    // ---- Events tab ----------------------------------------------------------------

    private void PopulateEvents()
    {
        // Clearing first means that without a selection the tab is left empty.
        EventsContent.Children.Clear();
        if (Vm.SelectedServer is not { } s) return;
        // The sequence is reversed before Take, so the 300 kept are the last 300 that ReadEvents
        // yields, shown in reverse order.
        foreach (var ev in Vm.ReadEvents(s.Id).Reverse().Take(300))
            EventsContent.Children.Add(EventLine(ev.TimestampUtc, ev.Kind, ev.Message));
    }

    /// <summary>One timeline line: a dot coloured by the kind of event, the local time and the message.</summary>
    private static FrameworkElement EventLine(DateTime utc, ServerEventKind kind, string message)
    {
        // Failure kinds, running kinds and maintenance kinds each share one colour; any other kind
        // takes the last arm.
        var colour = kind switch
        {
            ServerEventKind.Crashed or ServerEventKind.Faulted or ServerEventKind.Error or ServerEventKind.Offline => Windows.UI.Color.FromArgb(255, 232, 93, 93),
            ServerEventKind.Started or ServerEventKind.Online or ServerEventKind.Reattached => Windows.UI.Color.FromArgb(255, 88, 196, 120),
            ServerEventKind.Update or ServerEventKind.Backup => Windows.UI.Color.FromArgb(255, 230, 180, 80),
            _ => Windows.UI.Color.FromArgb(255, 140, 150, 160),
        };
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        line.Children.Add(new Ellipse { Width = EventDotSize, Height = EventDotSize, Fill = new SolidColorBrush(colour), VerticalAlignment = VerticalAlignment.Center });
        // The "g" format gives the short date and time in the current culture, with the timestamp
        // converted from UTC to local time.
        line.Children.Add(new TextBlock { Text = $"{utc.ToLocalTime():g}  {message}", FontSize = BodyFontSize, TextWrapping = TextWrapping.Wrap });
        return line;
    }

    private void OnClearEvents(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedServer is not { } s) return;
        Vm.ClearEvents(s.Id);
        // The list is rebuilt so the cleared events disappear at once.
        PopulateEvents();
    }

    // ---- Schedules tab -------------------------------------------------------------

    private void PopulateSchedules()
    {
        SchedulesContent.Children.Clear();
        if (Vm.SelectedServer is not { } s) return;
        foreach (var task in Vm.Schedules(s.Id))
        {
            // Column 0 takes the remaining width for the text, and the three Auto columns hold the
            // switch and the two buttons.
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < 3; i++) row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock
            {
                Text = $"{task.Name}  ·  {task.Action}  ·  {Vm.DescribeTrigger(task.Trigger)}\nLast: {Vm.LastRunText(task)}  ·  Next: {Vm.NextRunText(task)}",
                TextWrapping = TextWrapping.Wrap, FontSize = BodyFontSize,
            });
            var on = new ToggleSwitch { IsOn = task.Enabled, OnContent = "On", OffContent = "Off" };
            // The update sends a copy of the task with only Enabled changed; the list is rebuilt
            // even after a failure, so the switch returns to the stored state.
            on.Toggled += (_, _) => { try { Vm.UpdateSchedule(task with { Enabled = on.IsOn }); } catch (Exception ex) { StatusText.Text = ex.Message; } PopulateSchedules(); };
            var run = new Button { Content = "Run now" };
            // The rebuild after the run refreshes the Last and Next texts.
            run.Click += async (_, _) => { await Vm.RunScheduleNowAsync(task.Id); PopulateSchedules(); };
            var delete = new Button { Content = "Delete" };
            delete.Click += async (_, _) => await ConfirmDeleteScheduleAsync(task);
            Grid.SetColumn(on, 1); Grid.SetColumn(run, 2); Grid.SetColumn(delete, 3);
            row.Children.Add(on); row.Children.Add(run); row.Children.Add(delete);
            SchedulesContent.Children.Add(row);
        }
        // Reached with no children only when Schedules returned no tasks.
        if (SchedulesContent.Children.Count == 0)
            SchedulesContent.Children.Add(new TextBlock { Text = "No schedules yet.", Opacity = 0.7 });
    }

    /// <summary>Asks for a task — what, how often or at what time, and whether to wait for an empty server — and adds it.</summary>
    private async void OnAddSchedule(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedServer is not { } s) return;
        var name = new TextBox { Header = "Name", Text = "Nightly restart" };
        var action = new ComboBox { Header = "Action", ItemsSource = Enum.GetValues<ScheduledActionKind>(), SelectedItem = ScheduledActionKind.Restart };
        var command = new TextBox { Header = "Console command (for ConsoleCommand)" };
        var daily = new RadioButton { Content = "Daily at", IsChecked = true, GroupName = "when" };
        // The daily time starts at 04:00.
        var at = new TimePicker { Time = new TimeSpan(4, 0, 0) };
        var every = new RadioButton { Content = "Every (hours)", GroupName = "when" };
        // The interval is limited to between 1 and 168 hours.
        var hours = new NumberBox { Value = 6, Minimum = 1, Maximum = 168, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var skip = new CheckBox { Content = "Skip while players are online" };
        var missed = new CheckBox { Content = "Run if missed while the app was closed" };
        var panel = new StackPanel { Spacing = 8 };
        foreach (var c in new UIElement[] { name, action, command, daily, at, every, hours, skip, missed }) panel.Children.Add(c);
        if (!await ConfirmAsync($"New schedule — {s.Name}", new ScrollViewer { Content = panel, MaxHeight = 460 }, "Add")) return;
        // The Daily radio picks a daily time; otherwise the trigger is an interval, so for example
        // 12 in the hours box gives a 12-hour TimeSpan.
        var trigger = daily.IsChecked == true
            ? new ScheduleTrigger { DailyAt = TimeOnly.FromTimeSpan(at.Time) }
            : new ScheduleTrigger { Every = TimeSpan.FromHours(double.IsNaN(hours.Value) ? 6 : hours.Value) };
        try
        {
            Vm.AddSchedule(new ScheduledTask
            {
                ServerId = s.Id, Name = name.Text.Trim(), Action = (ScheduledActionKind)action.SelectedItem, Trigger = trigger,
                CommandText = string.IsNullOrWhiteSpace(command.Text) ? null : command.Text.Trim(),
                SkipIfPlayersOnline = skip.IsChecked == true, RunIfMissed = missed.IsChecked == true,
            });
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        // The list is rebuilt after a failed add as well, so it shows what was actually stored.
        PopulateSchedules();
    }

    // ---- Settings (Basic / Advanced tabs and the launch-options panel) ---------------

    /// <summary>
    /// Reads the server's config once and fills the Basic tab (the curated form), the Advanced tab
    /// (every setting found) and the launch-options panel (arguments, branch, raw file).
    /// </summary>
    private void PopulateConfig(string id, string name)
    {
        ConfigView view;
        // On failure the status shows the error and every field keeps the previously loaded
        // server, including _configServerId.
        try { view = Vm.GetConfig(id); }
        catch (Exception ex) { StatusText.Text = ex.Message; return; }
        _configServerId = id;
        _configRunningState = _configRunning = view.Running;
        // The form's file path is preferred when it is non-empty, otherwise the raw file's path is
        // used; with neither, the path stays null and no defaults are captured.
        _configFile = view.Form?.FilePath is { Length: > 0 } form ? form : view.Raw?.FilePath;
        // The first time a config is opened its file is kept as the "original settings".
        if (_configFile is not null) Vm.CaptureDefaults(_configFile);
        SettingsNote.Text = SettingsNoteAdvanced.Text = ConfigNote.Text = _configRunning
            ? "The server is running: saved changes apply after a restart."
            : "Saved changes apply the next time the server starts.";
        // Checked right after CaptureDefaults, so a file opened for the first time can already
        // have its defaults enabled.
        SettingsDefaultsBasic.IsEnabled = SettingsDefaultsAdvanced.IsEnabled = _configFile is not null && Vm.HasDefaults(_configFile);
        FillFields(BasicContent, view.Form);
        FillFields(AdvancedContent, view.AllSettings);

        ConfigTitle.Text = name;
        ConfigContent.Children.Clear();
        // A new box is created on every call, so OnSaveSettings and OnSaveConfig read whichever
        // one this call made last.
        _configArgsBox = new TextBox { Header = "Launch arguments", Text = view.LaunchArgs, TextWrapping = TextWrapping.Wrap };
        ConfigContent.Children.Add(_configArgsBox);
        var branches = Vm.AvailableBranches(id);
        // The branch picker exists only when there is more than one branch; otherwise it is null
        // and OnSaveConfig skips the branch.
        _branchBox = branches.Count > 1 ? new ComboBox { Header = "Branch", ItemsSource = branches, SelectedItem = Vm.BranchOf(id) } : null;
        if (_branchBox is not null) ConfigContent.Children.Add(_branchBox);
        // Tag holds the text as loaded so OnSaveConfig can tell whether it was edited; NoWrap and
        // the Consolas font keep the file's lines and columns as they are.
        _configRawBox = view.Raw is { } raw
            ? new TextBox { Header = raw.FilePath, Text = raw.Text, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, FontFamily = new FontFamily("Consolas"), MinHeight = 240, Tag = raw.Text }
            : null;
        if (_configRawBox is not null) ConfigContent.Children.Add(_configRawBox);
    }

    /// <summary>One input per field, by its kind; the field rides in the Tag so a save sends only what changed.</summary>
    private static void FillFields(Panel host, ConfigForm? form)
    {
        host.Children.Clear();
        // The placeholder carries no ConfigFieldValue Tag, so OnSaveSettings skips it.
        if (form is null || form.Fields.Count == 0)
        {
            host.Children.Add(new TextBlock { Text = "No settings found for this server.", Opacity = 0.7 });
            return;
        }
        foreach (var fv in form.Fields)
        {
            var f = fv.Field;
            // A Choice field with no choices falls to the TextBox arm; every input's Tag holds the
            // field together with its value as loaded.
            host.Children.Add(f.Type switch
            {
                ConfigFieldType.Toggle => new ToggleSwitch { Header = f.Label, IsOn = IsOn(fv.Value), Tag = fv },
                ConfigFieldType.Choice when f.Choices is { Length: > 0 } => new ComboBox { Header = f.Label, ItemsSource = f.Choices, SelectedItem = fv.Value, Tag = fv },
                _ => new TextBox { Header = f.Label, Text = fv.Value, Tag = fv },
            });
        }
    }

    /// <summary>
    /// Trimmed "1" or "true" in any letter case is on; anything else, such as "yes" or "0", is off.
    /// </summary>
    private static bool IsOn(string value) => value.Trim() is "1" || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>A toggle writes back in the spelling the file already used (True/False, 1/0 or true/false).</summary>
    private static string ToggleValue(bool on, string was) => was.Trim() switch
    {
        "True" or "False" => on ? "True" : "False",
        "1" or "0" => on ? "1" : "0",
        _ => on ? "true" : "false",
    };

    private void OnSaveSettings(object sender, RoutedEventArgs e)
    {
        // Saving needs both a loaded config and a current selection; the selection is used to read
        // the config back afterwards.
        if (_configServerId is null || Vm.SelectedServer is not { } s) return;
        // Only the Basic save button saves BasicContent; any other sender saves AdvancedContent.
        var host = ReferenceEquals(sender, SettingsSaveBasic) ? BasicContent : AdvancedContent;
        var changed = new Dictionary<string, string>();
        foreach (var child in host.Children)
        {
            // Children without a ConfigFieldValue Tag, such as the "No settings found" line, are
            // skipped.
            if (child is not FrameworkElement { Tag: ConfigFieldValue fv } input) continue;
            // A toggle switched off on a file that had "1" gives "0" and is sent, while one left
            // on gives "1" again and isn't sent; a combo with no string selected keeps the loaded
            // value.
            var value = input switch
            {
                ToggleSwitch t => ToggleValue(t.IsOn, fv.Value),
                ComboBox c => c.SelectedItem as string ?? fv.Value,
                TextBox t => t.Text,
                _ => fv.Value,
            };
            // Keyed by the field's key, so only values that differ from the loaded ones are sent.
            if (value != fv.Value) changed[fv.Field.Key] = value;
        }
        // The launch arguments from the launch-options box go along with the changes, or an empty
        // string if that box doesn't exist.
        Vm.SaveConfig(_configServerId, new ConfigSaveRequest(_configArgsBox?.Text ?? "", changed));
        StatusText.Text = Vm.Status;
        // Reading back refreshes every Tag, so the next save compares against the values just
        // written.
        PopulateConfig(s.Id, s.Name);
    }

    private void OnReloadSettings(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedServer is { } s) PopulateConfig(s.Id, s.Name);
    }

    private void OpenConfigPanel(ServerRowViewModel row)
    {
        // The panel is filled before it is made visible, and _configOpen keeps it refilled when
        // the selection changes.
        PopulateConfig(row.Id, row.Name);
        _configOpen = true;
        ConfigPanel.Visibility = Visibility.Visible;
    }

    private void OnCloseConfig(object sender, RoutedEventArgs e)
    {
        _configOpen = false;
        ConfigPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>Saves the launch arguments, the raw file when it was edited, and a changed branch.</summary>
    private void OnSaveConfig(object sender, RoutedEventArgs e)
    {
        if (_configServerId is not { } id || _configArgsBox is null) return;
        // The raw text is sent only when the box exists and its text differs from the loaded text
        // in Tag; otherwise null is passed.
        var raw = _configRawBox is { } box && box.Text != (string)box.Tag ? box.Text : null;
        // No field changes go with this save, only the launch arguments and the raw text.
        var saved = Vm.SaveConfig(id, new ConfigSaveRequest(_configArgsBox.Text, null, raw));
        // The branch is set only when a string is selected that differs from the current branch,
        // and this happens whatever the save returned.
        if (_branchBox?.SelectedItem is string branch && branch != Vm.BranchOf(id)) Vm.SetBranch(id, branch);
        StatusText.Text = Vm.Status;
        // A failed save keeps the edited text in the panel; only a saved file is read back.
        if (saved && Vm.Servers.FirstOrDefault(r => r.Id == id) is { } row) PopulateConfig(row.Id, row.Name);
    }
}
