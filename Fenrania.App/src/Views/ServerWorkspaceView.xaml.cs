/*
 * Code-behind for the page that shows one server at a time. SetServer binds a ServerRowViewModel
 * and fills the hero bar, live stats, console, settings, mods and collapsible sections from it and
 * from MainViewModel. Row property changes are posted to the UI thread and refresh the hero, live
 * stats and console capability. New console lines scroll the list to its end. Detach unhooks the
 * shown row's handlers and runs before each switch and on Unloaded. Console command history is
 * kept per server id for the lifetime of the view, not per row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Fenrania.App.ViewModels;
using Fenrania.Core.Config;
using Fenrania.Core.Console;
using Fenrania.Core.Mods;
using Fenrania.Core.Storage;
using Fenrania.Core.Workspace;

namespace Fenrania.App.Views;

public sealed partial class ServerWorkspaceView : UserControl
{
    private readonly MainViewModel _vm;
    private readonly WorkspaceSectionStore _sections;
    /// <summary>
    /// Ticks once a second while the view is loaded, and each tick recomputes uptime from the row's
    /// launch time.
    /// </summary>
    private readonly DispatcherTimer _uptimeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// The server being shown. It is null until SetServer runs, and each refresh and handler
    /// returns early while it is null.
    /// </summary>
    private ServerRowViewModel? _row;
    /// <summary>
    /// Becomes null when GetConfig throws, and the settings list and raw editor then treat the
    /// server as having no config.
    /// </summary>
    private ConfigView? _configView;
    /// <summary>
    /// Maps a field key to its default value for FlattenSettings. It is reset to empty when the
    /// lookup throws, so every DefaultValue comes out null.
    /// </summary>
    private IReadOnlyDictionary<string, string> _configDefaults = new Dictionary<string, string>();

    /// <summary>
    /// History is keyed by server id, so switching away and back keeps the earlier commands
    /// available for Up/Down navigation.
    /// </summary>
    private readonly ConsoleHistoryStore _consoleHistory = new ConsoleHistoryStore();

    public ServerWorkspaceView(MainViewModel vm, WorkspaceSectionStore sections)
    {
        _vm = vm;
        _sections = sections;
        InitializeComponent();

        _uptimeTimer.Tick += (_, _) => UpdateUptime();
        Loaded += (_, _) => _uptimeTimer.Start();
        // Besides stopping the timer, Unloaded unhooks the shown row, so that row's later events
        // no longer reach this view.
        Unloaded += (_, _) =>
        {
            _uptimeTimer.Stop();
            Detach();
        };

        // Console history is keyed by server id. Entries for servers removed from the list are
        // dropped here so they don't stay in the history store. Reset events carry no OldItems, and
        // a Move (Refresh re-sorting rows) removes nothing, so both are skipped.
        _vm.Servers.CollectionChanged += (_, ce) =>
        {
            if (ce.OldItems is null || ce.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move) return;
            foreach (ServerRowViewModel removed in ce.OldItems)
                _consoleHistory.Remove(removed.Id);
        };
    }

    /// <summary>
    /// Only the event handlers are removed. _row itself is kept, so code that reads it afterwards
    /// still sees the last server.
    /// </summary>
    private void Detach()
    {
        if (_row is null) return;
        _row.PropertyChanged -= OnRowPropertyChanged;
        _row.ConsoleLines.CollectionChanged -= OnConsoleLinesChanged;
    }

    /// <summary>
    /// Detach runs first so the previous row stops driving this view. RefreshConsole adds the
    /// console-line handler, and section states are restored last from the per-server store. Name
    /// and icon are set only here, not on later property changes.
    /// </summary>
    public void SetServer(ServerRowViewModel row)
    {
        Detach();
        _row = row;
        _row.PropertyChanged += OnRowPropertyChanged;

        HeroName.Text = row.Name;
        HeroIconImage.Source = row.IconSource;

        RefreshHero();
        RefreshLive();
        RefreshConsole();
        LoadConfig();
        LoadMods();
        RestoreSectionStates();
    }

    private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The row may raise PropertyChanged off the UI thread, so the refresh is queued on this
        // view's dispatcher. Each change queues a full hero, live and capability refresh.
        DispatcherQueue.TryEnqueue(() =>
        {
            RefreshHero();
            RefreshLive();
            // Launch/stop changes whether a console input may be shown.
            RefreshConsoleCapability();
        });
    }

    // ---- hero ---------------------------------------------------------------

    private void RefreshHero()
    {
        if (_row is null) return;
        HeroDot.Fill = _row.StatusDotBrush;
        HeroStatusWord.Text = _row.StatusWord;
        PlayStopButton.Content = _row.PrimaryActionText;
        PlayStopButton.Background = _row.PrimaryActionBackground;
        PlayStopButton.Foreground = _row.PrimaryActionForeground;
        PlayStopButton.IsEnabled = _row.PrimaryActionEnabled;
        // Restart is enabled for a faulted server as well as a running one. A cleanly stopped
        // server can only be started with the primary button.
        RestartButton.IsEnabled = _row.IsRunning || _row.Faulted;
    }

    private void OnPlayStopClick(object sender, RoutedEventArgs e)
    {
        if (_row is null) return;
        // Wraps the dispatcher so the view model can post its follow-up work back to the UI
        // thread.
        Action<Action> post = a => DispatcherQueue.TryEnqueue(() => a());
        // The primary button toggles: a running server gets a stop request, and any other state
        // launches it attached, passing the literal "You" and null.
        if (_row.IsRunning) _vm.RequestStop(_row.Id, post);
        else _vm.LaunchAttached(_row.Id, post, "You", null);
    }

    private void OnRestartClick(object sender, RoutedEventArgs e)
    {
        if (_row is null) return;
        _vm.RestartServer(_row.Id);
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => BackRequested?.Invoke();
    public event Action? BackRequested;

    // ---- live ---------------------------------------------------------------

    private void RefreshLive()
    {
        if (_row is null) return;
        LivePlayers.Text = _row.PlayerText;
        LiveCpu.Text = _row.CpuText;
        LiveMem.Text = _row.MemText;
        UpdateUptime();

        // The address rows are rebuilt from scratch on every refresh, so the old ones are cleared
        // first.
        LiveAddresses.Children.Clear();
        AddAddressRow("LAN", _row.LanAddress, _row.LanVisibility);
        AddAddressRow("Public", _row.PublicAddress, _row.PublicVisibility);
        AddAddressRow("DNS", _row.DnsAddress, _row.DnsVisibility);
    }

    private void AddAddressRow(string label, string value, Visibility visibility)
    {
        // Hidden or empty addresses add no row, so the panel can end up empty.
        if (visibility != Visibility.Visible || string.IsNullOrEmpty(value)) return;

        var grid = new Grid { ColumnSpacing = 24 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"],
            FontSize = 12
        });

        var valueText = new TextBlock
        {
            Text = value,
            FontFamily = new FontFamily("Consolas"),
            Foreground = (Brush)Application.Current.Resources["InkBrush"],
            FontSize = 12,
        };
        // The label sits in the star column and the value in the auto column to its right.
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(valueText);

        LiveAddresses.Children.Add(grid);
    }

    private void UpdateUptime()
    {
        if (_row is null) return;
        // Shows "—" while the server is stopped or when no launch time is known.
        LiveUptime.Text = _row.IsRunning && _row.LaunchedAtUtc is { } launched
            ? FormatSpan(DateTime.UtcNow - launched)
            : "—";
    }

    /// <summary>
    /// TotalHours is used for the hour part, so it keeps counting past a day. For example, 1h30m05s
    /// gives "1h 30m", 26 hours gives "26h 0m", and 125 seconds gives "2m 5s".
    /// </summary>
    private static string FormatSpan(TimeSpan span)
        => span.TotalHours >= 1
            ? $"{(int)span.TotalHours}h {span.Minutes}m"
            : $"{span.Minutes}m {span.Seconds}s";

    // ---- console ------------------------------------------------------------

    private void RefreshConsole()
    {
        if (_row is null) return;
        // The list is bound straight to the row's collection, so appended lines show up without
        // rebuilding the list.
        ConsoleList.ItemsSource = _row.ConsoleLines;
        // Detach removes this handler again, so only the shown server's output scrolls this list.
        _row.ConsoleLines.CollectionChanged += OnConsoleLinesChanged;
        RefreshConsoleCapability();
    }

    /// <summary>
    /// The scroll is posted to the dispatcher instead of running inside the collection-change
    /// callback.
    /// </summary>
    private void OnConsoleLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        DispatcherQueue.TryEnqueue(ScrollConsoleToEnd);

    private void ScrollConsoleToEnd()
    {
        // With no items there is nothing to scroll to, and indexing Count - 1 would fail.
        if (ConsoleList.Items.Count > 0)
            ConsoleList.ScrollIntoView(ConsoleList.Items[ConsoleList.Items.Count - 1]);
    }

    /// <summary>
    /// (Re)renders the console capability banner(s) for the current server —
    /// a live console send control, or an "Enable RCON" / API-token prompt, or
    /// an explanation that the server has no console protocol.
    /// </summary>
    private void RefreshConsoleCapability()
    {
        // Banners are cleared first so that repeated calls never stack duplicates.
        ConsoleBannerHost.Children.Clear();
        if (_row is null)
        {
            SetConsoleInputState(false, "Send a command…");
            return;
        }

        ConsoleTarget target;
        // Any failure to resolve a target is treated as None, so the console shows the no-protocol
        // message instead of throwing.
        try { target = _vm.ConsoleTargetFor(_row.Id); }
        catch { target = ConsoleTarget.None; }

        switch (target.Capability)
        {
            case ConsoleCapabilityKind.None:
                SetConsoleInputState(false, "This game's server has no console protocol.");
                break;

            // Shows a banner whose Enable button calls OnEnableRconClick.
            case ConsoleCapabilityKind.SetupEnableInConfig:
                ConsoleBannerHost.Children.Add(BuildEnableRconBanner());
                SetConsoleInputState(false, "Enable RCON above — it takes effect on the next restart.");
                break;

            case ConsoleCapabilityKind.SetupTokenFromGame:
                ConsoleBannerHost.Children.Add(BuildTokenBanner());
                SetConsoleInputState(false, "Paste an API token above to use the console.");
                break;

            case ConsoleCapabilityKind.Stdin:
            case ConsoleCapabilityKind.Remote:
                // Stdin, RCON and API consoles need a live process, so input stays disabled until the
                // server runs. OnRowPropertyChanged re-evaluates this on start and stop.
                if (!_row.IsRunning)
                {
                    SetConsoleInputState(false, "Server is stopped.");
                    break;
                }
                SetConsoleInputState(true, "Send a command…");
                break;
        }
    }

    /// <summary>
    /// The placeholder doubles as the reason shown while input is disabled.
    /// </summary>
    private void SetConsoleInputState(bool enabled, string placeholderOrReason)
    {
        ConsoleInput.IsEnabled = enabled;
        ConsoleSendButton.IsEnabled = enabled;
        ConsoleInput.PlaceholderText = placeholderOrReason;
    }

    private UIElement BuildEnableRconBanner()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "RCON isn't enabled for this server — enable it? Takes effect on the next restart.",
            Foreground = (Brush)Application.Current.Resources["GoldBrush"],
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var enable = new Button
        {
            Content = "Enable",
            Padding = new Thickness(12, 4, 12, 4),
            Background = (Brush)Application.Current.Resources["Accent2Brush"],
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
            BorderThickness = new Thickness(0),
        };
        // The handler reads _row when it is clicked, not when the banner is built.
        enable.Click += (_, _) => OnEnableRconClick();
        panel.Children.Add(enable);
        return WrapBanner(panel);
    }

    private UIElement BuildTokenBanner()
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = "This server's console needs an API token minted in the game client (server.GenerateAPIToken) — paste it below.",
            Foreground = (Brush)Application.Current.Resources["GoldBrush"],
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tokenBox = new TextBox { PlaceholderText = "Paste API token…" };
        var save = new Button
        {
            Content = "Save",
            Padding = new Thickness(12, 4, 12, 4),
            Background = (Brush)Application.Current.Resources["Accent2Brush"],
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
            BorderThickness = new Thickness(0),
        };
        Grid.SetColumn(save, 1);
        // The token is read from the box when Save is clicked, so whatever was typed by then is
        // sent.
        save.Click += (_, _) => OnSaveTokenClick(tokenBox.Text);
        grid.Children.Add(tokenBox);
        grid.Children.Add(save);
        panel.Children.Add(grid);
        return WrapBanner(panel);
    }

    private UIElement WrapBanner(UIElement content) => new Border
    {
        Background = (Brush)Application.Current.Resources["Surface2Brush"],
        CornerRadius = new CornerRadius(8),
        Margin = new Thickness(12, 8, 12, 0),
        Padding = new Thickness(12, 10, 12, 10),
        Child = content,
    };

    /// <summary>
    /// The outcome is written into the console between dashes, both on success and on failure. The
    /// capability is re-evaluated afterwards so a changed state replaces the banner.
    /// </summary>
    private void OnEnableRconClick()
    {
        if (_row is null) return;
        try
        {
            RconProvisionResult result = _vm.EnableConsoleRcon(_row.Id);
            _row.AppendConsole(result.Ok ? "— " + result.Message + " —" : "— RCON enable failed: " + result.Message + " —");
        }
        catch (Exception ex)
        {
            _row.AppendConsole("— RCON enable failed: " + ex.Message + " —");
        }
        RefreshConsoleCapability();
    }

    private void OnSaveTokenClick(string token)
    {
        // A blank or whitespace-only token is ignored without any message.
        if (_row is null || string.IsNullOrWhiteSpace(token)) return;
        try
        {
            _vm.SetConsoleToken(_row.Id, token);
            _row.AppendConsole("— API token saved —");
        }
        catch (Exception ex)
        {
            _row.AppendConsole("— failed to save token: " + ex.Message + " —");
        }
        RefreshConsoleCapability();
    }

    private void OnConsoleSendClick(object sender, RoutedEventArgs e) => SendConsoleCommand();

    private void OnConsoleInputKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter sends, and Up/Down step through history. Setting Handled keeps the TextBox from
        // also acting on those keys. Other keys pass through untouched.
        if (_row is null) return;
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Enter:
                SendConsoleCommand();
                e.Handled = true;
                break;
            case Windows.System.VirtualKey.Up:
                NavigateConsoleHistory(_row.Id, -1);
                e.Handled = true;
                break;
            case Windows.System.VirtualKey.Down:
                NavigateConsoleHistory(_row.Id, +1);
                e.Handled = true;
                break;
        }
    }

    private void NavigateConsoleHistory(string id, int delta)
    {
        // Up passes -1 and Down +1. A null result from the store leaves the current text as it is.
        string? next = _consoleHistory.Navigate(id, delta);
        if (next is null) return;
        ConsoleInput.Text = next;
        // Puts the caret at the end of the recalled command.
        ConsoleInput.SelectionStart = ConsoleInput.Text.Length;
    }

    /// <summary>
    /// async void, so any exception from the send is caught inside rather than left to escape the
    /// event handler.
    /// </summary>
    private async void SendConsoleCommand()
    {
        if (_row is null) return;
        // The command is trimmed, and an empty or whitespace-only command does nothing.
        string command = ConsoleInput.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(command)) return;

        // The row and id are captured before the await, so history, the request and the reply stay
        // tied to the server the command was typed for, even if another server is opened meanwhile.
        var row = _row;
        string id = row.Id;
        _consoleHistory.Add(id, command);
        _row.AppendConsole("> " + command);
        ConsoleInput.Text = "";

        try
        {
            // A reply with text is shown as is. Without text, an error is shown only when Ok is
            // false, and an Ok reply with no text adds nothing.
            ConsoleResult result = await _vm.SendConsoleCommandAsync(id, command);
            if (!string.IsNullOrEmpty(result.Text))
                row.AppendConsole(result.Text);
            else if (!result.Ok)
                row.AppendConsole("— " + result.Error + " —");
        }
        catch (Exception ex)
        {
            row.AppendConsole("— failed to send: " + ex.Message + " —");
        }
    }

    // ---- settings -----------------------------------------------------------

    private void LoadConfig()
    {
        if (_row is null) return;
        // Each lookup fails independently into an empty state, so a broken config still shows
        // headers and results for what did load.
        try { _configView = _vm.GetConfig(_row.Id); }
        catch { _configView = null; }
        try { _configDefaults = _vm.GetConfigDefaults(_row.Id); }
        catch { _configDefaults = new Dictionary<string, string>(); }
        BuildSettingsGroupHeaders();
        RunSettingsSearch();

        // Each load collapses the raw editor and unchecks its toggle, so switching servers always
        // starts with the editor closed.
        RawEditorHost.Visibility = Visibility.Collapsed;
        RawEditorToggle.IsChecked = false;
        var raw = _configView?.Raw;
        if (raw is not null)
        {
            RawEditorPath.Text = raw.FilePath;
            RawEditorBox.Text = raw.Text;
        }
        else
        {
            RawEditorPath.Text = "No raw config file resolved for this server.";
            RawEditorBox.Text = "";
        }
    }

    private void BuildSettingsGroupHeaders()
    {
        SettingsGroupsHost.Children.Clear();
        if (_configView is null || _row is null) return;

        // The curated header appears only when the form has a file path. The all-settings header
        // reveals the install folder instead of a file.
        string? curatedFile = _configView.Form?.FilePath;
        if (!string.IsNullOrEmpty(curatedFile))
            SettingsGroupsHost.Children.Add(BuildGroupHeader("Curated settings", curatedFile, curatedFile));

        if (_configView.AllSettings is not null)
            SettingsGroupsHost.Children.Add(BuildGroupHeader("All settings", "multiple files under " + _row.InstallPath, _row.InstallPath));
    }

    private UIElement BuildGroupHeader(string title, string subtitle, string revealPath)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["InkBrush"],
        });
        panel.Children.Add(new TextBlock
        {
            Text = "writes " + subtitle,
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["FaintBrush"],
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 420,
        });
        var reveal = new Button
        {
            Content = "Reveal",
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            Foreground = (Brush)Application.Current.Resources["AccentBrush"],
            BorderThickness = new Thickness(0),
        };
        reveal.Click += (_, _) => RevealInExplorer(revealPath);
        panel.Children.Add(reveal);
        return panel;
    }

    private static void RevealInExplorer(string path)
    {
        try
        {
            // For an existing file, /select opens its folder with the file highlighted. Any other
            // path, such as a directory, is opened directly.
            string args = File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"";
            Process.Start(new ProcessStartInfo("explorer.exe", args));
        }
        catch { }
    }

    private void OnSettingsSearchChanged(object sender, object e) => RunSettingsSearch();

    private void RunSettingsSearch()
    {
        // The full list is rebuilt on every call and then filtered by the query and the
        // changed-only flag.
        var all = FlattenSettings();
        string query = SettingsSearchBox.Text ?? "";
        // IsChecked is nullable, and only an explicit true turns on changed-only filtering.
        bool changedOnly = ChangedOnlyCheck.IsChecked == true;
        SettingsResultsList.ItemsSource = SettingsSearch.Filter(all, query, changedOnly);
    }

    private List<SearchableSetting> FlattenSettings()
    {
        var result = new List<SearchableSetting>();
        if (_configView is null) return result;
        // Form fields come first, then AllSettings. Nothing is de-duplicated, so a key present in
        // both appears twice.
        AddFields(_configView.Form);
        AddFields(_configView.AllSettings);
        return result;

        void AddFields(ConfigForm? form)
        {
            if (form is null) return;
            foreach (ConfigFieldValue fv in form.Fields)
            {
                // When no default exists, TryGetValue leaves original null.
                _configDefaults.TryGetValue(fv.Field.Key, out string? original);
                result.Add(new SearchableSetting { Key = fv.Field.Key, Label = fv.Field.Label, Value = fv.Value, DefaultValue = original });
            }
        }
    }

    private void OnRawEditorToggleClick(object sender, RoutedEventArgs e) =>
        RawEditorHost.Visibility = RawEditorToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    private void OnSaveRawClick(object sender, RoutedEventArgs e)
    {
        if (_row is null) return;
        // Only the raw text is sent: the form part is null and the launch args are passed through
        // unchanged. The reload afterwards shows what was actually written; a failed save skips it,
        // so the edited text stays in the editor and the reason shows above it.
        if (!_vm.SaveConfig(_row.Id, new ConfigSaveRequest(_row.Entry.Args, null, RawEditorBox.Text)))
        {
            // The reason shown is the view model's Status text after the failed save.
            RawEditorPath.Text = "Could not save: " + _vm.Status;
            return;
        }
        LoadConfig();
    }

    // ---- mods ---------------------------------------------------------------

    private void LoadMods()
    {
        if (_row is null) return;
        try
        {
            // A new manifest reader over the default data directory is created on every load and
            // read for this server's id.
            IReadOnlyList<InstalledMod> mods = new ModManifest(ServerStore.DefaultDataDir()).Read(_row.Id);
            ModsSummary.Text = mods.Count == 0 ? "No mods installed for this server." : $"{mods.Count} installed";
            // Falls back to FullName when a mod has no Name.
            ModsList.ItemsSource = mods.Select(m => string.IsNullOrEmpty(m.Name) ? m.FullName : m.Name).ToList();
        }
        catch
        {
            // Any read failure shows a message and an empty list instead of throwing.
            ModsSummary.Text = "Could not read installed mods.";
            ModsList.ItemsSource = Array.Empty<string>();
        }
    }

    // ---- sections -----------------------------------------------------------

    private void RestoreSectionStates()
    {
        // Each of the six sections gets the expanded state stored for this server id.
        if (_row is null) return;
        SetSection(WorkspaceSection.Live, LiveContent, LiveChevron, _sections.IsExpanded(_row.Id, WorkspaceSection.Live));
        SetSection(WorkspaceSection.Console, ConsoleContent, ConsoleChevron, _sections.IsExpanded(_row.Id, WorkspaceSection.Console));
        SetSection(WorkspaceSection.Settings, SettingsContent, SettingsChevron, _sections.IsExpanded(_row.Id, WorkspaceSection.Settings));
        SetSection(WorkspaceSection.Mods, ModsContent, ModsChevron, _sections.IsExpanded(_row.Id, WorkspaceSection.Mods));
        SetSection(WorkspaceSection.Backups, BackupsContent, BackupsChevron, _sections.IsExpanded(_row.Id, WorkspaceSection.Backups));
        SetSection(WorkspaceSection.Schedules, SchedulesContent, SchedulesChevron, _sections.IsExpanded(_row.Id, WorkspaceSection.Schedules));
    }

    /// <summary>
    /// The section argument is ignored, and expanded and collapsed sections use different chevron
    /// glyphs.
    /// </summary>
    private static void SetSection(WorkspaceSection _, FrameworkElement content, FontIcon chevron, bool expanded)
    {
        content.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        chevron.Glyph = expanded ? "\uE70D" : "\uE76C";
    }

    private void ToggleSection(WorkspaceSection section, FrameworkElement content, FontIcon chevron)
    {
        if (_row is null) return;
        // The new state is the opposite of the current visibility, and it is persisted per server
        // so the next SetServer restores it.
        bool expanded = content.Visibility != Visibility.Visible;
        SetSection(section, content, chevron, expanded);
        _sections.SetExpanded(_row.Id, section, expanded);
    }

    private void OnLiveHeaderTapped(object sender, TappedRoutedEventArgs e) => ToggleSection(WorkspaceSection.Live, LiveContent, LiveChevron);
    private void OnConsoleHeaderTapped(object sender, TappedRoutedEventArgs e) => ToggleSection(WorkspaceSection.Console, ConsoleContent, ConsoleChevron);
    private void OnSettingsHeaderTapped(object sender, TappedRoutedEventArgs e) => ToggleSection(WorkspaceSection.Settings, SettingsContent, SettingsChevron);
    private void OnModsHeaderTapped(object sender, TappedRoutedEventArgs e) => ToggleSection(WorkspaceSection.Mods, ModsContent, ModsChevron);
    private void OnBackupsHeaderTapped(object sender, TappedRoutedEventArgs e) => ToggleSection(WorkspaceSection.Backups, BackupsContent, BackupsChevron);
    private void OnSchedulesHeaderTapped(object sender, TappedRoutedEventArgs e) => ToggleSection(WorkspaceSection.Schedules, SchedulesContent, SchedulesChevron);

    private void OnRailJumpClick(object sender, RoutedEventArgs e)
    {
        // Only Buttons with a string Tag are handled.
        if (sender is not Button { Tag: string tag }) return;
        (FrameworkElement content, FontIcon chevron, WorkspaceSection section) = tag switch
        {
            "Live" => (LiveContent, LiveChevron, WorkspaceSection.Live),
            "Console" => (ConsoleContent, ConsoleChevron, WorkspaceSection.Console),
            "Settings" => (SettingsContent, SettingsChevron, WorkspaceSection.Settings),
            "Mods" => (ModsContent, ModsChevron, WorkspaceSection.Mods),
            "Backups" => (BackupsContent, BackupsChevron, WorkspaceSection.Backups),
            _ => (SchedulesContent, SchedulesChevron, WorkspaceSection.Schedules),
        };
        // A collapsed target is expanded, and its state persisted, before scrolling, so the jump
        // lands on visible content.
        if (content.Visibility != Visibility.Visible) ToggleSection(section, content, chevron);
        FrameworkElement header = tag switch
        {
            "Live" => LiveHeader,
            "Console" => ConsoleHeader,
            "Settings" => SettingsHeader,
            "Mods" => ModsHeader,
            "Backups" => BackupsHeader,
            _ => SchedulesHeader,
        };
        // The header's position relative to the scroll viewer plus the current offset gives its
        // absolute offset, and 12 pixels of gap are left above it. For example, offset 300 and
        // header Y 150 scrolls to 438. The result is clamped at 0.
        var point = header.TransformToVisual(ContentScroll).TransformPoint(new Windows.Foundation.Point(0, 0));
        ContentScroll.ChangeView(null, Math.Max(0, ContentScroll.VerticalOffset + point.Y - 12), null);
    }
}
