#pragma warning disable 1591

namespace Fenrania.App
{
    public sealed partial class MainWindow : 
        global::Microsoft.UI.Xaml.Window, 
        global::Fenrania.Core.Mods.IModStager,
        global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        
        /// <summary>
        /// Receives one markup element at a time and stores it in a field, subscribes its events,
        /// or both. Handlers are added with +=, so calling this twice for the same id subscribes
        /// the handler twice and it runs twice per event.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2406")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            // Each connection id matches one named or event-bearing element in the window's
            // markup. An id with no case here falls through and does nothing. Renumbering elements
            // in the markup without updating these cases would silently leave controls unwired.
            switch(connectionId)
            {            case 2:
                {
                    // The WinRT As cast is used rather than a plain C# cast because the target
                    // arrives as a projected object. A target of the wrong type fails here, before
                    // any field is assigned.
                    global::Microsoft.UI.Xaml.Controls.Grid element2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    RootGrid = element2;
                }
                break;
            case 3:
                {
                    global::Microsoft.UI.Xaml.Input.KeyboardAccelerator element3 = WinRT.CastExtensions.As<Microsoft.UI.Xaml.Input.KeyboardAccelerator>(target);
                    ((global::Microsoft.UI.Xaml.Input.KeyboardAccelerator)element3).Invoked += this.OnOpenPaletteAccelerator;
                }
                break;
            case 4:
                {
                    // The server-row menu is not stored. It is reached only through its Opening
                    // event.
                    global::Microsoft.UI.Xaml.Controls.MenuFlyout element14 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)element14).Opening += this.OnServerMoreMenuOpening;
                }
                break;
            case 17:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element42 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element42).Click += this.OnDownloadRowPause;
                }
                // The separators are kept in fields so they can be hidden together with the items
                // they divide.
                break;
            case 18:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element42 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element42).Click += this.OnDownloadRowCancel;
                }
                break;
            case 34:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element12 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)element12).RightTapped += this.OnServerItemRightTapped;
                }
                break;
            case 40:
                {
                    // The field is assigned before the Click subscription, so the field already
                    // points at the item by the time any click can reach OnBackup.
                    this.BackupMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.BackupMenuItem).Click += this.OnBackup;
                }
                break;
            // TextChanged handles filtering, and KeyDown handles navigation and commit keys, on
            // the same box.
            case 41:
                {
                    this.RestoreMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.RestoreMenuItem).Click += this.OnRestore;
                }
                // OnDismissFirstRun is also bound in case 72. Any change to its behaviour affects
                // both buttons.
                break;
            case 42:
                {
                    this.RescanMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.RescanMenuItem).Click += this.OnRescan;
                }
                break;
            case 43:
                {
                    this.MaintSeparator = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator>(target);
                }
                break;
            case 44:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element16 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element16).Click += this.OnAddInstance;
                }
                break;
            case 45:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element17 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element17).Click += this.OnDuplicateInstance;
                }
                // OnClearDownloadHistory is bound here and again in case 109 for the expanded
                // downloads view. Both buttons clear the same history.
                break;
            case 46:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element18 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element18).Click += this.OnRenameInstance;
                }
                break;
            case 47:
                {
                    this.DeleteInstanceMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.DeleteInstanceMenuItem).Click += this.OnDeleteInstance;
                }
                break;
            // Loaded can fire more than once if the panel is removed from the tree and added back.
            // OnHomeLoaded then runs each time.
            case 48:
                {
                    this.WipeMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.WipeMenuItem).Click += this.OnWipeServer;
                }
                break;
            // This is the expanded-view twin of case 90, wired to the same handler.
            case 49:
                {
                    this.UninstallMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.UninstallMenuItem).Click += this.OnUninstall;
                }
                break;
            case 50:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element20 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element20).Click += this.OnRemoveFromLibrary;
                }
                break;
            case 51:
                {
                    this.RepairMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.RepairMenuItem).Click += this.OnRepair;
                }
                break;
            case 52:
                {
                    // OnSaveSettings is shared with case 135. The advanced and basic save buttons
                    // both reach it. The two are kept in separate fields so each can be toggled on
                    // its own.
                    this.SimSeparator = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator>(target);
                }
                // OnRestoreDefaults is shared with case 137.
                break;
            case 53:
                {
                    this.SimMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.SimMenuItem).Click += this.OnSimulate;
                }
                break;
            case 54:
                {
                    this.TrayIcon = global::WinRT.CastExtensions.As<global::H.NotifyIcon.TaskbarIcon>(target);
                }
                break;
            case 55:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element5 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    TitleStrip = element5;
                }
                // All six detail tabs share OnSelectTab. The handler must tell them apart by
                // sender, so each tab is kept in its own field for comparison.
                break;
            case 56:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element6 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    BodyGrid = element6;
                }
                // TabRent is stored but gets no Click subscription in this method.
                break;
            case 57:
                {
                    global::Microsoft.UI.Xaml.Controls.Border element7 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    OverLimitBanner = element7;
                }
                break;
            case 58:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element8 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    FirstRunOverlay = element8;
                }
                // OnEditAddresses is bound here and in case 168. Two buttons open the same address
                // editor.
                break;
            case 59:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element9 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    PaletteOverlay = element9;
                    ((global::Microsoft.UI.Xaml.UIElement)element9).Tapped += this.OnPaletteScrimTapped;
                }
                break;
            case 60:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element10 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    RedesignRoot = element10;
                }
                break;
            case 61:
                {
                    global::Microsoft.UI.Xaml.Controls.Border element30 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)element30).Tapped += this.OnPaletteSurfaceTapped;
                }
                break;
            case 62:
                {
                    this.PaletteBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    ((global::Microsoft.UI.Xaml.Controls.TextBox)this.PaletteBox).TextChanged += this.OnPaletteTextChanged;
                    ((global::Microsoft.UI.Xaml.UIElement)this.PaletteBox).KeyDown += this.OnPaletteKeyDown;
                }
                break;
            case 63:
                {
                    this.PaletteList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.PaletteList).ItemClick += this.OnPaletteResultClicked;
                }
                break;
            case 67:
                {
                    // ManipulationDelta fires repeatedly while dragging and ManipulationCompleted
                    // fires once at the end. The grip's ManipulationMode must allow translation
                    // for either event to be raised.
                    global::Microsoft.UI.Xaml.Controls.Button element39 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element39).Click += this.OnDismissFirstRun;
                }
                // The button is stored without a handler. Its flyout is connected separately in
                // case 205.
                break;
            case 68:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element40 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element40).Click += this.OnFirstRunPickAGame;
                }
                break;
            case 71:
                {
                    this.FirstRunResultsList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                }
                break;
            case 72:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element44 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element44).Click += this.OnDismissFirstRun;
                }
                // The flyout's Opening event fires each time before it shows. That is the point at
                // which the tier, email and renewal items from cases 222 to 224 can be refreshed.
                break;
            case 73:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element45 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element45).Click += this.OnAddAllFirstRun;
                }
                break;
            case 79:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element49 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element49).Click += this.OnAddGame;
                }
                break;
            case 80:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element22 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    StatusText = element22;
                }
                break;
            case 81:
                {
                    this.UpdateReadyLink = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.UpdateReadyLink).Click += this.OnUpdateReadyRestart;
                }
                break;
            case 82:
                {
                    this.DownloadsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                }
                break;
            case 83:
                {
                    this.DownloadsButtonScale = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.ScaleTransform>(target);
                }
                break;
            case 84:
                {
                    global::Microsoft.UI.Xaml.Controls.Border element28 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    DownloadsBadge = element28;
                }
                break;
            case 85:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element27 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    DownloadsBadgeText = element27;
                }
                break;
            case 86:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element23 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    NoActiveDownloadsText = element23;
                }
                break;
            case 87:
                {
                    global::Microsoft.UI.Xaml.Controls.ItemsControl element24 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                    ActiveDownloadsList = element24;
                }
                break;
            case 88:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element25 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    NoDownloadHistoryText = element25;
                }
                break;
            case 89:
                {
                    global::Microsoft.UI.Xaml.Controls.ItemsControl element26 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                    DownloadHistoryList = element26;
                }
                break;
            case 90:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element50 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element50).Click += this.OnClearDownloadHistory;
                }
                break;
            case 91:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element29 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element29).Click += this.OnExpandDownloads;
                }
                break;
            case 92:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element33 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    OverLimitBannerText = element33;
                }
                break;
            case 93:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element34 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element34).Click += this.OnChooseWhichToKeep;
                }
                break;
            case 94:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element35 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element35).Click += this.OnOverLimitRenewClicked;
                }
                break;
            case 95:
                {
                    this.SidebarColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                }
                break;
            case 96:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element58 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ConfigPanel = element58;
                }
                break;
            case 97:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element15 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    ConfigNote = element15;
                }
                break;
            case 98:
                {
                    this.ConfigSaveButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ConfigSaveButton).Click += this.OnSaveConfig;
                }
                break;
            case 99:
                {
                    global::Microsoft.UI.Xaml.Controls.StackPanel element37 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    ConfigContent = element37;
                }
                break;
            case 100:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element59 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    ConfigTitle = element59;
                }
                break;
            case 101:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element36 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element36).Click += this.OnCloseConfig;
                }
                break;
            case 102:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element31 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    DetailHeroRow = element31;
                }
                break;
            case 103:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element11 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    HomePanel = element11;
                    ((global::Microsoft.UI.Xaml.FrameworkElement)element11).Loaded += this.OnHomeLoaded;
                }
                break;
            case 104:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element12 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    PulsePanel = element12;
                }
                break;
            case 105:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element13 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ModsView = element13;
                }
                break;
            case 106:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element21 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    DownloadsView = element21;
                }
                break;
            case 107:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element18 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    NoDownloadHistoryTextExpanded = element18;
                }
                break;
            case 108:
                {
                    global::Microsoft.UI.Xaml.Controls.ItemsControl element19 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                    DownloadHistoryListExpanded = element19;
                }
                break;
            case 109:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element20 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element20).Click += this.OnClearDownloadHistory;
                }
                break;
            case 110:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element14 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    NoActiveDownloadsTextExpanded = element14;
                }
                break;
            case 111:
                {
                    global::Microsoft.UI.Xaml.Controls.ItemsControl element15 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                    ActiveDownloadsListExpanded = element15;
                }
                break;
            case 112:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element16 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element16).Click += this.OnMinimizeDownloads;
                }
                break;
            case 113:
                {
                    global::Microsoft.UI.Xaml.Controls.WebView2 element9 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.WebView2>(target);
                    StoreWeb = element9;
                }
                break;
            case 114:
                {
                    global::Microsoft.UI.Xaml.Controls.StackPanel element33 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    PulseContent = element33;
                }
                break;
            case 115:
                {
                    global::Microsoft.UI.Xaml.Controls.WebView2 element10 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.WebView2>(target);
                    HomeWeb = element10;
                }
                break;
            case 116:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element26 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ConsolePanel = element26;
                }
                break;
            case 117:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element27 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    BasicPanel = element27;
                }
                break;
            case 118:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element28 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    AdvancedPanel = element28;
                }
                break;
            case 119:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element29 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    EventsPanel = element29;
                }
                break;
            case 120:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element30 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ModsPanel = element30;
                }
                break;
            case 121:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element31 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    SchedulesPanel = element31;
                }
                break;
            case 122:
                {
                    global::Microsoft.UI.Xaml.Controls.StackPanel element33 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    SchedulesContent = element33;
                }
                break;
            case 123:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element69 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    this.ScheduleAddButton = element69;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element69).Click += this.OnAddSchedule;
                }
                break;
            case 124:
                {
                    global::Microsoft.UI.Xaml.Controls.WebView2 element75 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.WebView2>(target);
                    ModsWeb = element75;
                }
                break;
            case 125:
                {
                    global::Microsoft.UI.Xaml.Controls.StackPanel element33 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    EventsContent = element33;
                }
                break;
            case 126:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element36 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    this.EventsClearButton = element36;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element36).Click += this.OnClearEvents;
                }
                break;
            case 127:
                {
                    global::Microsoft.UI.Xaml.Controls.ScrollViewer element29 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    AdvancedScroll = element29;
                }
                break;
            case 128:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element31 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    SettingsNote2 = element31;
                }
                break;
            case 129:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element34 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    this.SettingsSaveAdvanced = element34;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element34).Click += this.OnSaveSettings;
                }
                break;
            case 130:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element35 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element35).Click += this.OnReloadSettings;
                }
                break;
            case 131:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element38 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    this.SettingsDefaultsAdvanced = element38;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element38).Click += this.OnRestoreDefaults;
                }
                break;
            case 132:
                {
                    global::Microsoft.UI.Xaml.Controls.StackPanel element79 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    AdvancedContent = element79;
                }
                break;
            case 133:
                {
                    global::Microsoft.UI.Xaml.Controls.ScrollViewer element37 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    BasicScroll = element37;
                }
                break;
            case 134:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element38 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    SettingsNote = element38;
                }
                break;
            case 135:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element41 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    this.SettingsSaveBasic = element41;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element41).Click += this.OnSaveSettings;
                }
                break;
            case 136:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element42 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element42).Click += this.OnReloadSettings;
                }
                break;
            case 137:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element44 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    this.SettingsDefaultsBasic = element44;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element44).Click += this.OnRestoreDefaults;
                }
                break;
            case 138:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element107 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element107).Click += this.OnCopyInstallPath;
                }
                break;
            case 139:
                {
                    global::Microsoft.UI.Xaml.Controls.StackPanel element109 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    BasicContent = element109;
                }
                break;
            case 141:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element115 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element115).Click += this.OnCopyConsole;
                }
                break;
            case 142:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBox element116 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    ConsoleBox = element116;
                }
                break;
            case 143:
                {
                    global::Microsoft.UI.Xaml.Controls.StackPanel element117 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    ConsoleBannerHost = element117;
                }
                break;
            case 144:
                {
                    this.ConsoleInputBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)this.ConsoleInputBox).KeyDown += this.OnConsoleInputKeyDown;
                }
                break;
            case 145:
                {
                    this.ConsoleSendButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ConsoleSendButton).Click += this.OnConsoleSendClick;
                }
                break;
            case 146:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element115 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    this.TabExpandButton = element115;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element115).Click += this.OnToggleTabExpand;
                }
                break;
            case 147:
                {
                    global::Microsoft.UI.Xaml.Controls.FontIcon element116 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                    this.TabExpandIcon = element116;
                }
                break;
            case 148:
                {
                    this.TabConsole = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TabConsole).Click += this.OnSelectTab;
                }
                break;
            case 149:
                {
                    this.TabBasic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TabBasic).Click += this.OnSelectTab;
                }
                break;
            case 150:
                {
                    this.TabAdvanced = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TabAdvanced).Click += this.OnSelectTab;
                }
                break;
            case 151:
                {
                    this.TabEvents = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TabEvents).Click += this.OnSelectTab;
                }
                break;
            case 152:
                {
                    this.TabMods = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TabMods).Click += this.OnSelectTab;
                }
                break;
            case 153:
                {
                    this.TabSchedules = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TabSchedules).Click += this.OnSelectTab;
                }
                break;
            case 154:
                {
                    this.TabRent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                }
                break;
            case 156:
                {
                    this.HeroBanner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.HeroBanner).SizeChanged += this.OnHeroSizeChanged;
                }
                break;
            case 161:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element9 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element9).Click += this.OnOpenPortsUpnp;
                }
                break;
            case 162:
                {
                    global::Microsoft.UI.Xaml.Controls.HyperlinkButton element25 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element25).Click += this.OnPortForwardHelp;
                }
                break;
            case 163:
                {
                    global::Microsoft.UI.Xaml.Controls.HyperlinkButton element28 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element28).Click += this.OnCopyLan;
                }
                break;
            case 165:
                {
                    global::Microsoft.UI.Xaml.Controls.HyperlinkButton element29 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element29).Click += this.OnCopyDns;
                }
                break;
            case 166:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element41 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element41).Click += this.OnEditAddresses;
                }
                break;
            case 167:
                {
                    global::Microsoft.UI.Xaml.Controls.HyperlinkButton element48 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element48).Click += this.OnCopyPublic;
                }
                break;
            case 168:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element50 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element50).Click += this.OnEditAddresses;
                }
                break;
            case 169:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element51 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element51).Click += this.OnEnablePalworldRest;
                }
                break;
            case 174:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element90 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element90).Click += this.OnRestartServer;
                }
                break;
            case 180:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element112 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element112).Click += this.OnToggleManaged;
                }
                break;
            case 181:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element159 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)element159).Loaded += this.OnSupervisorEyeLoaded;
                }
                break;
            case 182:
                {
                    global::Microsoft.UI.Xaml.Shapes.Ellipse element130 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                    SupervisorBloomEllipse = element130;
                }
                break;
            case 183:
                {
                    global::Microsoft.UI.Xaml.Shapes.Ellipse element131 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                    SupervisorGlowEllipse = element131;
                }
                break;
            case 188:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element42 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element42).Click += this.OnPrimaryAction;
                }
                break;
            case 189:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element46 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element46).Click += this.OnCancelDownload;
                }
                break;
            case 190:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element48 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element48).Click += this.OnSetCustomHero;
                }
                break;
            case 191:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element49 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element49).Click += this.OnResetHero;
                }
                break;
            case 192:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element51 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element51).Click += this.OnSetCustomLogo;
                }
                break;
            case 193:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element52 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element52).Click += this.OnResetLogo;
                }
                break;
            case 194:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element54 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element54).Click += this.OnSetCustomIcon;
                }
                break;
            case 195:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element55 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element55).Click += this.OnResetIcon;
                }
                break;
            case 196:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element57 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element57).Click += this.OnRenameServer;
                }
                break;
            case 197:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element58 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element58).Click += this.OnResetName;
                }
                break;
            case 199:
                {
                    global::Microsoft.UI.Xaml.Controls.Image element62 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                    HeroLogoImage = element62;
                }
                break;
            case 200:
                {
                    global::Microsoft.UI.Xaml.Controls.ListView element63 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    ServerList = element63;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)element63).SelectionChanged += this.OnSelectionChanged;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)element63).ItemClick += this.OnServerItemClick;
                }
                break;
            case 201:
                {
                    global::Fenrania.App.ColumnResizeGrip element31 = global::WinRT.CastExtensions.As<global::Fenrania.App.ColumnResizeGrip>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)element31).ManipulationDelta += this.OnSidebarResize;
                    ((global::Microsoft.UI.Xaml.UIElement)element31).ManipulationCompleted += this.OnSidebarResizeDone;
                }
                break;
            case 202:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBox element39 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    SearchBox = element39;
                    ((global::Microsoft.UI.Xaml.Controls.TextBox)element39).TextChanged += this.OnSearchChanged;
                }
                break;
            case 204:
                {
                    this.OptionsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                }
                break;
            case 205:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyout element87 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)element87).Opening += this.OnOptionsMenuOpening;
                }
                break;
            case 208:
                {
                    global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem element90 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
                    this.OptionsStartupToggle = element90;
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element90).Click += this.ToggleStartupMenu;
                }
                break;
            case 209:
                {
                    global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem element91 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
                    this.OptionsRedesignToggle = element91;
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element91).Click += this.ToggleRedesignMenu;
                }
                break;
            case 212:
                {
                    this.TabHome = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TabHome).Click += this.OnGoHome;
                }
                break;
            case 213:
                {
                    this.TabGame = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TabGame).Click += this.OnGoGame;
                }
                break;
            case 214:
                {
                    this.TabPulse = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TabPulse).Click += this.OnGoPulse;
                }
                break;
            case 215:
                {
                    this.TabModsNav = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TabModsNav).Click += this.OnGoMods;
                }
                break;
            case 216:
                {
                    global::Microsoft.UI.Xaml.Controls.StackPanel element95 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    AccountStrip = element95;
                }
                break;
            case 217:
                {
                    this.SignInButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SignInButton).Click += this.OnSignInClicked;
                }
                break;
            case 218:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element97 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    this.AccountButton = element97;
                }
                break;
            case 221:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyout element111 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target);
                    this.AccountMenuFlyout = element111;
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)element111).Opening += this.OnAccountMenuOpening;
                }
                break;
            case 222:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element114 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    AccountTierMenuItem = element114;
                }
                break;
            case 223:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element116 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    AccountEmailMenuItem = element116;
                }
                break;
            case 224:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element117 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    AccountRenewalMenuItem = element117;
                }
                break;
            case 225:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element118 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    this.AccountLicenseMenuItem = element118;
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.AccountLicenseMenuItem).Click += this.OnCopyLicenseKey;
                }
                break;
            case 226:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element119 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element119).Click += this.OnOpenAccountView;
                }
                break;
            case 227:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element120 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element120).Click += this.OnUpgradeClicked;
                }
                break;
            case 228:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element121 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element121).Click += this.OnManageBillingClicked;
                }
                break;
            case 229:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element122 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element122).Click += this.OnRefreshAccount;
                }
                break;
            case 230:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element123 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element123).Click += this.OnSignOut;
                }
                break;
            case 231:
                {
                    global::Microsoft.UI.Xaml.Controls.Image element124 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                    TitleMark = element124;
                }
                break;
            case 232:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element125 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    TitleText = element125;
                }
                break;
            case 233:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyout element132 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)element132).Opening += this.OnTrayMenuOpening;
                }
                break;
            case 235:
                {
                    this.StartupToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
                }
                break;
            }
            // This flag is set after every call, whatever id arrived and even when no case
            // matched. It records that connection has run, not that any particular element was
            // wired.
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
