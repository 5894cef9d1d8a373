/*
 * Shows and refreshes the signed-in account's plan within the main window, which also holds the
 * wider window's state fields declared here. Activation refreshes pass through a debounce keyed on
 * _lastAccountRefreshUtc, and the manual refresh stamps that same time so the two do not fire back
 * to back. When the account menu opens, its items are rebuilt from the current _account.Status.
 * The menu's license item copies the key, and the sign-in handler opens the login splash.
 */
using System.Net.Http;
using Windows.Storage;
using Fenrania.App.ViewModels;
using Fenrania.Core.App;
using Fenrania.Core.Mods;
using Velopack;
using Microsoft.UI.Windowing;
using Fenrania.App.Views;
using System.Collections.Specialized;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Fenrania.App;

public sealed partial class MainWindow : Window, Fenrania.Core.Mods.IModStager
{
    private bool _signInPrompted;
    private bool _accountDialogOpen;
    /// <summary>
    /// When true, the next activation refresh ignores the debounce window;
    /// MaybeRefreshAccountOnActivate resets it to false as soon as it acts on it.
    /// </summary>
    private bool _forceAccountRefreshOnActivate;
    private bool _keepDialogOpen;
    private bool _storeGlobalShellUp;
    private int? _lastActiveDownloadCount;
    private bool _instancePickOpen;
    private bool _initialCheckStarted;
    private bool _remoteCheckRunning;
    private bool _installFailedDialogOpen;
    private INotifyCollectionChanged _consoleSub;
    private ServerRowViewModel _consoleRow;
    private DispatcherQueueTimer _healthTimer;
    private DispatcherQueueTimer _updateTimer;
    private DispatcherQueueTimer _statusTimer;
    private const int ConfigPanelWidth = 360;
    private bool _configOpen;
    private string _configServerId;
    private bool? _configRunningState;
    private bool _configRunning;
    private string _configFile;
    private TextBox _configArgsBox;
    private TextBox _configRawBox;
    private ComboBox _branchBox;
    private ContentDialog _addDialog;
    private bool _reallyQuitting;
    private readonly Fenrania.Core.Mods.ThunderstoreModSource _thunderSource = new();
    private readonly Fenrania.Core.Mods.WorkshopInstaller _workshopInstaller;
    private readonly Fenrania.App.Services.AccountService _account;
    private readonly Fenrania.App.Services.OverLimitCoordinator _overLimit;
    private DispatcherQueueTimer _overLimitTimer;
    private readonly Fenrania.App.Services.RemoteSupervisorService _remoteSupervisor;
    private readonly Fenrania.App.Services.AppUpdateService _appUpdate;
    private readonly AppControllerSchedulerHost _schedulerHost;
    private readonly Fenrania.App.Services.SchedulerTickService _schedulerTick;
    private ModDownloadQueue _downloadQueue;
    private string _storeGameKey;
    private string _storeGlobalQuery;
    private List<(string Community, ModListing Listing)> _storeGlobalMods;
    private int _storeNav;
    private bool _storeWebInit;
    private bool _modsWebInit;
    private bool _modOpBusy;
    private Windows.UI.ViewManagement.UISettings _uiSettings;
    private RedesignRootView _redesignRoot;
    private bool _portHelpDialogOpen;
    private bool _homeWebInit;
    private bool? _modsTabRunningState;
    private bool _tabExpanded;
    private bool _homeRendered;
    private bool _homeRendering;
    private ListView _restoreList;
    private string _restoreServerId;
    private bool _eyePulseStarted;
    private const double BodyFontSize = 14d;
    private const double EventDotSize = 9d;
    private const double SidebarMinWidth = 170d;
    private const double SidebarMaxWidth = 460d;
    private ScrollViewer _consoleScroller;
    private bool _artworkPickerBusy;

    /// <summary>
    /// Does nothing for a signed-out account. Otherwise it refreshes only if the flag is set or the
    /// debounce has elapsed: with a last refresh at time T, an activation before T plus
    /// AccountActivateRefreshDebounce returns early.
    /// </summary>
    private void MaybeRefreshAccountOnActivate()
    {
        if (_account.Status.Kind == Fenrania.Core.Account.AccountKind.None) return;
        var nowUtc = DateTime.UtcNow;
        if (!_forceAccountRefreshOnActivate
            && nowUtc - _lastAccountRefreshUtc < AccountActivateRefreshDebounce) return;
        _forceAccountRefreshOnActivate = false;
        // The time is stamped before the refresh starts, so activations that arrive while the call
        // is in flight fall inside the debounce instead of starting another refresh.
        _lastAccountRefreshUtc = nowUtc;
        // The refresh is fire-and-forget, so activation handling does not wait on the network and
        // nothing here observes the result or any failure.
        _ = _account.RefreshEntitlementsAsync();
    }

    private async void OnRefreshAccount(object sender, RoutedEventArgs e)
    {
        // Stamping the shared refresh time here means a window activation soon after a manual
        // refresh is debounced instead of repeating it.
        _lastAccountRefreshUtc = DateTime.UtcNow;
        StatusText.Text = "Checking your plan…";
        await _account.RefreshEntitlementsAsync();
        // The status is read after the await, so it shows the refreshed plan; any kind other than
        // Pro, Plus or None is reported as Free.
        StatusText.Text = _account.Status.Kind == Fenrania.Core.Account.AccountKind.Pro ? "Plan: Pro"
            : _account.Status.Kind == Fenrania.Core.Account.AccountKind.Plus ? "Plan: Plus"
            : _account.Status.Kind == Fenrania.Core.Account.AccountKind.None ? "Not signed in"
            : "Plan: Free";
    }

    private void OnAccountMenuOpening(object sender, object e)
    {
        var status = _account.Status;
        // Unlike the status-bar text, this label has no signed-out case, so None shows as Free.
        AccountTierMenuItem.Text = status.Kind == Fenrania.Core.Account.AccountKind.Pro ? "Pro"
            : status.Kind == Fenrania.Core.Account.AccountKind.Plus ? "Plus"
            : "Free";
        // Email is preferred and DisplayName is the fallback; when both are null the item text is
        // empty and the item is hidden.
        var email = status.Email ?? status.DisplayName;
        AccountEmailMenuItem.Text = email ?? "";
        AccountEmailMenuItem.Visibility = string.IsNullOrEmpty(email) ? Visibility.Collapsed : Visibility.Visible;
        if (status.PlusRenewalUtc is { } renewalUtc)
        {
            // The UTC renewal time is converted to local time and formatted as an abbreviated
            // month, an unpadded day and a four-digit year.
            AccountRenewalMenuItem.Text = $"Renews {renewalUtc.ToLocalTime():MMM d, yyyy}";
            AccountRenewalMenuItem.Visibility = Visibility.Visible;
        }
        else
        {
            AccountRenewalMenuItem.Visibility = Visibility.Collapsed;
        }
        // The license item appears only for a non-empty key, and its "(copy)" text points to
        // OnCopyLicenseKey as the click handler.
        if (!string.IsNullOrEmpty(status.ProLicenseKey))
        {
            AccountLicenseMenuItem.Text = $"License: {status.ProLicenseKey}  (copy)";
            AccountLicenseMenuItem.Visibility = Visibility.Visible;
        }
        else
        {
            AccountLicenseMenuItem.Visibility = Visibility.Collapsed;
        }
    }

    private void OnCopyLicenseKey(object sender, RoutedEventArgs e)
    {
        // The key is read again from the current status at click time rather than taken from the
        // menu item's text.
        Fenrania.App.Services.Clip.TryCopy(_account.Status.ProLicenseKey);
    }

    private async void OnSignInClicked(object sender, RoutedEventArgs e)
        => await ShowLoginSplashAsync();
}
