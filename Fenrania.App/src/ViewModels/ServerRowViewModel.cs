using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Fenrania.Core.Models;
using Fenrania.Core.Mods;
using Fenrania.Core.Net;
using Fenrania.Core.Process;

namespace Fenrania.App.ViewModels;

/// <summary>
/// One server in the sidebar, shelf and detail pane: the stored entry plus the live state the view
/// model tracks (running, updating, addresses, art, console). The derived members are what the
/// pages bind; every change raises one event with an empty name, which refreshes the changed
/// property's bindings and those of the derived members alike.
/// </summary>
public sealed partial class ServerRowViewModel : INotifyPropertyChanged
{
    // Synthetic ids from this value up stand for games that don't come from Steam.
    private const int FirstNonSteamAppId = 900000000;
    private const int PalworldAppId = 2394010;

    public ServerRowViewModel(ServerEntry entry) => Entry = entry;

    public ServerEntry Entry { get; private set; }

    /// <summary>Takes a re-read entry (rename, overrides, boot confirmation) and refreshes every binding.</summary>
    public void Reload(ServerEntry entry)
    {
        Entry = entry;
        // Entry is not assigned through Set, so this is the only thing that refreshes its
        // bindings. It raises even when the new entry equals the old one.
        Notify("");
    }

    public string Id => Entry.Id;
    public string Name => Entry.DisplayName;
    public int AppId => Entry.AppId;
    /// <summary>
    /// A server with no group counts as a group of one, keyed by its own id.
    /// </summary>
    public string GroupId => Entry.GroupId ?? Entry.Id;
    public string InstallPath => Entry.InstallPath;
    public string Kind => Entry.Kind.ToString();
    /// <summary>The mod-store game this server belongs to; null when it has no mod source.</summary>
    public ModGame? Game => ModCatalog.For(AppId);

    // ---- state ------------------------------------------------------------------------------

    private bool _isRunning, _isInstalled, _isUpdating, _isPaused, _isLaunching, _stopping, _isManaged,
        _faulted, _simulated, _catalogVerified = true, _isGroupChild, _highResourceUse, _portForwardBusy, _copied;
    private PortForwardStatus _portForward;
    private VersionBadge _badge;
    /// <summary>
    /// "—" marks an unknown installed version; BuildIdVisibility tests for that exact string, so
    /// both places must change together.
    /// </summary>
    private string _installedVersion = "—", _latestVersion = "", _versionName = "", _forwardPortsLabel = "",
        _playerText = "—";
    private string? _drainStatus, _lanAddress, _publicAddress, _dnsAddress;
    private DateTime? _updateAvailableSince, _launchedAtUtc;
    private double _updateProgress, _cpuPercent, _memoryMB;
    private IServerHandle? _handle;

    public bool IsRunning { get => _isRunning; set => Set(ref _isRunning, value); }
    public bool IsInstalled { get => _isInstalled; set => Set(ref _isInstalled, value); }
    public bool IsUpdating { get => _isUpdating; set => Set(ref _isUpdating, value); }
    public bool IsPaused { get => _isPaused; set => Set(ref _isPaused, value); }
    public bool IsLaunching { get => _isLaunching; set => Set(ref _isLaunching, value); }
    public bool Stopping { get => _stopping; set => Set(ref _stopping, value); }
    public bool IsManaged { get => _isManaged; set => Set(ref _isManaged, value); }
    public bool Faulted { get => _faulted; set => Set(ref _faulted, value); }
    public bool Simulated { get => _simulated; set => Set(ref _simulated, value); }
    public bool CatalogVerified { get => _catalogVerified; set => Set(ref _catalogVerified, value); }
    public bool IsGroupChild { get => _isGroupChild; set => Set(ref _isGroupChild, value); }
    public bool HighResourceUse { get => _highResourceUse; set => Set(ref _highResourceUse, value); }
    public bool PortForwardBusy { get => _portForwardBusy; set => Set(ref _portForwardBusy, value); }
    /// <summary>Set for a moment after an address was copied, to show the "Copied" mark.</summary>
    public bool Copied { get => _copied; set => Set(ref _copied, value); }
    public PortForwardStatus PortForward { get => _portForward; set => Set(ref _portForward, value); }
    public VersionBadge Badge { get => _badge; set => Set(ref _badge, value); }
    public string InstalledVersion { get => _installedVersion; set => Set(ref _installedVersion, value); }
    public string LatestVersion { get => _latestVersion; set => Set(ref _latestVersion, value); }
    public string VersionName { get => _versionName; set => Set(ref _versionName, value); }
    public DateTime? UpdateAvailableSince { get => _updateAvailableSince; set => Set(ref _updateAvailableSince, value); }
    public double UpdateProgress { get => _updateProgress; set => Set(ref _updateProgress, value); }
    public string? DrainStatus { get => _drainStatus; set => Set(ref _drainStatus, value); }
    public string ForwardPortsLabel { get => _forwardPortsLabel; set => Set(ref _forwardPortsLabel, value); }
    public string PlayerText { get => _playerText; set => Set(ref _playerText, value); }
    public double CpuPercent { get => _cpuPercent; set => Set(ref _cpuPercent, value); }
    public double MemoryMB { get => _memoryMB; set => Set(ref _memoryMB, value); }
    public DateTime? LaunchedAtUtc { get => _launchedAtUtc; set => Set(ref _launchedAtUtc, value); }
    public IServerHandle? Handle { get => _handle; set => Set(ref _handle, value); }
    public string? LanAddress { get => _lanAddress; set => Set(ref _lanAddress, value); }
    public string? PublicAddress { get => _publicAddress; set => Set(ref _publicAddress, value); }
    public string? DnsAddress { get => _dnsAddress; set => Set(ref _dnsAddress, value); }

    // ---- art --------------------------------------------------------------------------------

    private BitmapImage? _iconSource, _heroImage, _heroLogo, _boxArt;
    public BitmapImage? IconSource { get => _iconSource; set => Set(ref _iconSource, value); }
    public BitmapImage? HeroImage { get => _heroImage; set => Set(ref _heroImage, value); }
    public BitmapImage? HeroLogo { get => _heroLogo; set => Set(ref _heroLogo, value); }
    public BitmapImage? BoxArt { get => _boxArt; set => Set(ref _boxArt, value); }

    // Bookkeeping for the art lookups; nothing binds these, so they raise nothing.
    public bool HeroIsCustom { get; set; }
    public bool IconResolveAttempted { get; set; }
    public bool HeroResolveAttempted { get; set; }
    public bool NonSteamIconResolved { get; set; }
    public bool NonSteamHeroResolved { get; set; }
    public int NonSteamIconTries { get; set; }
    public int NonSteamHeroTries { get; set; }

    /// <summary>The Steam mark shown on Steam servers; loaded once for all rows.</summary>
    public static BitmapImage? SteamLogo { get; set; }

    /// <summary>
    /// SteamLogo is static and raises no event of its own, so each row has to be told once the logo
    /// has loaded.
    /// </summary>
    public void NotifySteamLogo() => Notify(nameof(SteamBadge));

    // ---- console ----------------------------------------------------------------------------

    public ObservableCollection<string> ConsoleLines { get; } = new();
    public void AppendConsole(string line) => ConsoleLines.Add(line);
    public void ClearConsole() => ConsoleLines.Clear();

    // ---- derived, bound by the pages ---------------------------------------------------------

    private bool IsSteamServer => Entry.Kind == ServerKind.Steam && AppId > 0 && AppId < FirstNonSteamAppId;

    /// <summary>
    /// Rounded to whole percent: 37.6 shows "38%".
    /// </summary>
    public string CpuText => IsRunning ? $"{CpuPercent:0}%" : "—";
    /// <summary>
    /// Switches to GB from 1024 MB up: 1536 MB shows "1.5 GB", and 900 MB shows "900 MB".
    /// </summary>
    public string MemText => !IsRunning ? "—" : MemoryMB >= 1024 ? $"{MemoryMB / 1024:0.0} GB" : $"{MemoryMB:0} MB";

    /// <summary>One word for the row's state; job states come before run states, as in the primary action.</summary>
    public string StatusWord =>
        Faulted ? "Faulted"
        : IsPaused ? "Paused"
        : IsUpdating ? $"Updating {UpdateProgress:0}%"
        : Stopping ? "Stopping"
        : IsLaunching ? "Starting"
        : IsRunning ? "Running"
        : !IsInstalled ? "Not installed"
        : Badge == VersionBadge.UpdateAvailable ? "Update available"
        : "Stopped";

    /// <summary>
    /// A running server that uses heavy resources turns amber instead of green.
    /// </summary>
    public Brush StatusDotBrush =>
        Faulted ? Red : IsPaused || IsUpdating ? Amber : IsRunning ? (HighResourceUse ? Amber : Green) : Grey;

    /// <summary>Follows the order MainWindow.OnPrimaryAction acts in: pause/resume, install, stop, update, launch.</summary>
    public string PrimaryActionText =>
        IsPaused ? "▶ Paused"
        : IsUpdating ? "Pause"
        : !IsInstalled ? "Install"
        : Stopping ? "Stopping…"
        : IsLaunching ? "Starting…"
        : IsRunning ? "Stop"
        : Badge == VersionBadge.UpdateAvailable ? "Update"
        : "Launch";

    /// <summary>
    /// Paused or updating wins even over not installed. While launching and not yet running, the
    /// background stays Green or Gold, and PrimaryActionEnabled keeps it from being pressed.
    /// </summary>
    public Brush PrimaryActionBackground =>
        IsPaused || IsUpdating ? Grey
        : !IsInstalled ? Blue
        : IsRunning || Stopping ? Red
        : Badge == VersionBadge.UpdateAvailable ? Gold
        : Green;

    /// <summary>
    /// Ink is the dark text meant for the Gold update button. Once running, the button turns Red,
    /// so the text goes back to White.
    /// </summary>
    public Brush PrimaryActionForeground => Badge == VersionBadge.UpdateAvailable && !IsRunning ? Ink : White;
    /// <summary>
    /// Only the stop and launch transitions lock the button. During an update it stays live so it
    /// can pause.
    /// </summary>
    public bool PrimaryActionEnabled => !Stopping && !IsLaunching;

    /// <summary>
    /// Cancel is offered for a running update and for a paused one.
    /// </summary>
    public Visibility CancelVisibility => Show(IsUpdating || IsPaused);
    public Visibility LanVisibility => Show(!string.IsNullOrEmpty(LanAddress));
    public Visibility PublicVisibility => Show(!string.IsNullOrEmpty(PublicAddress));
    public Visibility DnsVisibility => Show(!string.IsNullOrEmpty(DnsAddress));
    public Visibility CopiedVisibility => Show(Copied);

    public Visibility ForwardPortsVisibility => Show(!string.IsNullOrEmpty(ForwardPortsLabel));
    /// <summary>
    /// A request in flight overrides whatever status the last attempt left.
    /// </summary>
    public string PortForwardCaption =>
        PortForwardBusy ? "Opening ports on your router…"
        : PortForward switch
        {
            PortForwardStatus.Open => "Ports open on your router",
            PortForwardStatus.Closed => "Router refused the ports — forward them by hand",
            PortForwardStatus.NoRouter => "No UPnP router found — forward these by hand",
            _ => "Forward these ports on your router",
        };
    /// <summary>
    /// Unknown is grey, Closed and NoRouter are amber, and only Open is green.
    /// </summary>
    public Brush PortForwardBrush =>
        PortForward == PortForwardStatus.Open ? Green : PortForward == PortForwardStatus.Unknown ? Grey : Amber;
    public string PortForwardPorts => ForwardPortsLabel;
    public Visibility PortForwardPortsVisibility => ForwardPortsVisibility;
    /// <summary>
    /// Hidden once the ports are open and while a request is in flight, so the same request is not
    /// sent twice.
    /// </summary>
    public Visibility OpenPortsButtonVisibility =>
        Show(!string.IsNullOrEmpty(ForwardPortsLabel) && PortForward != PortForwardStatus.Open && !PortForwardBusy);

    /// <summary>
    /// Shown only for that one AppId, and only after it is installed.
    /// </summary>
    public Visibility EnablePalworldRestVisibility => Show(AppId == PalworldAppId && IsInstalled);
    public Visibility VersionNameVisibility => Show(!string.IsNullOrEmpty(VersionName));
    public Visibility BuildIdVisibility => Show(!string.IsNullOrEmpty(InstalledVersion) && InstalledVersion != "—");
    /// <summary>
    /// With an update pending it shows both builds, for example "1234 → 1250".
    /// </summary>
    public string BuildIdValue =>
        Badge == VersionBadge.UpdateAvailable ? $"{InstalledVersion} → {LatestVersion}" : InstalledVersion;
    public Visibility FaultedVisibility => Show(Faulted);
    public Visibility DrainStatusVisibility => Show(!string.IsNullOrEmpty(DrainStatus));

    // The supervisor "eye": lit while the server is managed, amber while it crash-loops.
    public double SupervisorLabelOpacity => IsManaged ? 1.0 : 0.5;
    /// <summary>
    /// The supervisor can't be toggled before install or while an update runs or is paused.
    /// </summary>
    public bool SupervisorEnabled => IsInstalled && !IsUpdating && !IsPaused;
    public string SupervisorTip =>
        !IsInstalled ? "Install the server before turning on the supervisor."
        : Faulted ? "Supervisor on, but the server crash-looped, so auto-restart is paused. Press Restart."
        : IsManaged ? "Supervisor on: keeps this server running across crashes and reboots. Click to turn off."
        : "Supervisor off: click to keep this server running across crashes and reboots.";
    /// <summary>
    /// When the supervisor is off, bloom and glow vanish and only the grey pupil remains.
    /// </summary>
    public Brush SupervisorBloom => !IsManaged ? Clear : Faulted ? AmberFaint : GreenFaint;
    public Brush SupervisorGlow => !IsManaged ? Clear : Faulted ? AmberSoft : GreenSoft;
    public Brush SupervisorPupil => !IsManaged ? Grey : Faulted ? Amber : Green;

    /// <summary>
    /// Needs Kind Steam and an AppId between 1 and FirstNonSteamAppId - 1, so synthetic ids of
    /// non-Steam games never get the mark.
    /// </summary>
    public ImageSource? SteamBadge => IsSteamServer ? SteamLogo : null;
    public Visibility SteamSyncedVisibility => Show(IsSteamServer && SteamLogo is not null);

    /// <summary>Shown for games the catalog hasn't verified: whether this PC has seen the server boot.</summary>
    public string BootStatusText => Entry.BootConfirmed ? "Confirmed booting on this PC" : "Not yet confirmed to boot";
    /// <summary>
    /// CatalogVerified starts true, so the boot line stays hidden until the row is told the game is
    /// unverified.
    /// </summary>
    public Visibility BootStatusVisibility => Show(!CatalogVerified);
    public Brush BootStatusBrush => Entry.BootConfirmed ? Green : Amber;

    public Visibility HeroVisibility => Show(HeroImage is not null);
    public Visibility HeroLogoVisibility => Show(HeroLogo is not null);

    // ---- plumbing ---------------------------------------------------------------------------

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value)
    {
        // Assigning an equal value raises nothing, so repeated polls that write the same figures
        // leave the bindings alone.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // The derived members read several fields each; an empty name refreshes all of them, the
        // changed one included. Its own name as well would run every listener twice per change.
        Notify("");
    }

    /// <summary>
    /// Raises on the calling thread, so every setter here must run on the UI thread for the
    /// bindings to update.
    /// </summary>
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private static SolidColorBrush Rgb(byte a, byte r, byte g, byte b) => new(Windows.UI.Color.FromArgb(a, r, g, b));

    /// <summary>
    /// These are XAML objects built in the static initializer and shared by every row, so the class
    /// must first be touched on the UI thread. Soft and Faint are the same colour at alpha 120 and
    /// 50.
    /// </summary>
    private static readonly Brush Green = Rgb(255, 91, 163, 43), GreenSoft = Rgb(120, 91, 163, 43), GreenFaint = Rgb(50, 91, 163, 43);
    private static readonly Brush Amber = Rgb(255, 224, 168, 58), AmberSoft = Rgb(120, 224, 168, 58), AmberFaint = Rgb(50, 224, 168, 58);
    private static readonly Brush Red = Rgb(255, 214, 69, 65), Blue = Rgb(255, 47, 128, 237), Gold = Rgb(255, 240, 192, 64);
    private static readonly Brush Grey = Rgb(255, 143, 152, 160), White = Rgb(255, 255, 255, 255), Ink = Rgb(255, 20, 24, 28);
    private static readonly Brush Clear = Rgb(0, 0, 0, 0);
}
