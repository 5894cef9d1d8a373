#pragma warning disable 1591

namespace Fenrania.App
{
    public sealed partial class MainWindow : 
        global::Microsoft.UI.Xaml.Window, 
        global::Fenrania.Core.Mods.IModStager,
        global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        
        /// <summary>
        /// The XAML loading process calls this once per connection ID while the window's markup
        /// loads: connectionId picks the element and target is that element's instance. Each case
        /// converts target with WinRT's CastExtensions.As&lt;T&gt; instead of a plain C# cast, then
        /// assigns a field, attaches handlers, or does both. Trace: ID 200 with a ListView stores
        /// it in ServerList and attaches OnSelectionChanged and OnServerItemClick, while ID 5
        /// matches no case and only sets _contentLoaded.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2406")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            // There is no default branch, so an ID without a case (1, or 5 through 16) does
            // nothing in the switch. Events are attached with +=, which adds one more subscription
            // on every call, so each ID is expected to arrive once per load.
            switch(connectionId)
            {            case 2:
                {
                    // RootGrid gets a field and no events, so other code can reach the root layout
                    // element only through this field.
                    this.RootGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 3:
                {
                    // The accelerator is held only in a local variable. After the subscription
                    // below, the window keeps no reference to it, so the Invoked subscription to
                    // OnOpenPaletteAccelerator is its only tie to this class.
                    global::Microsoft.UI.Xaml.Input.KeyboardAccelerator element3 = WinRT.CastExtensions.As<Microsoft.UI.Xaml.Input.KeyboardAccelerator>(target);
                    ((global::Microsoft.UI.Xaml.Input.KeyboardAccelerator)element3).Invoked += this.OnOpenPaletteAccelerator;
                }
                break;
            case 4:
                {
                    // Opening fires before the flyout is displayed, so OnServerMoreMenuOpening can
                    // change the menu before the user sees it. The cast to FlyoutBase is needed
                    // because Opening is declared on that base class. The same reason explains the
                    // casts to ButtonBase, UIElement, FrameworkElement, Selector and ListViewBase
                    // further down.
                    global::Microsoft.UI.Xaml.Controls.MenuFlyout element4 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)element4).Opening += this.OnServerMoreMenuOpening;
                }
                break;
            case 17:
                {
                    // The download-row pause button keeps no field. OnDownloadRowPause receives
                    // the clicked button as sender, which is the only element reference this
                    // wiring hands it.
                    global::Microsoft.UI.Xaml.Controls.Button element17 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element17).Click += this.OnDownloadRowPause;
                }
                break;
            case 18:
                {
                    // Like ID 17, the cancel button is reachable only through the sender argument
                    // of OnDownloadRowCancel.
                    global::Microsoft.UI.Xaml.Controls.Button element18 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element18).Click += this.OnDownloadRowCancel;
                }
                break;
            case 34:
                {
                    // RightTapped, raised by a right click or a press-and-hold, goes to
                    // OnServerItemRightTapped. The grid itself is not stored.
                    global::Microsoft.UI.Xaml.Controls.Grid element34 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)element34).RightTapped += this.OnServerItemRightTapped;
                }
                break;
            case 40:
                {
                    // Backup, restore and rescan (IDs 40 to 42) each get both a field and a Click
                    // handler. Through the field, code outside the click handler can change the
                    // item itself.
                    this.BackupMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.BackupMenuItem).Click += this.OnBackup;
                }
                break;
            case 41:
                {
                    this.RestoreMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.RestoreMenuItem).Click += this.OnRestore;
                }
                break;
            case 42:
                {
                    this.RescanMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.RescanMenuItem).Click += this.OnRescan;
                }
                break;
            case 43:
                {
                    // The separator has no events. It is stored so that code can change it, in the
                    // same way as SimSeparator at ID 52.
                    this.MaintSeparator = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator>(target);
                }
                break;
            case 44:
                {
                    // Add, duplicate and rename (IDs 44 to 46) keep no fields, so their Click
                    // handlers are the only link between the window and these items.
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element44 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element44).Click += this.OnAddInstance;
                }
                break;
            case 45:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element45 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element45).Click += this.OnDuplicateInstance;
                }
                break;
            case 46:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element46 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element46).Click += this.OnRenameInstance;
                }
                break;
            case 47:
                {
                    // Delete, wipe, uninstall and repair (IDs 47 to 49 and 51) are stored as
                    // fields and also get Click handlers. Remove-from-library at ID 50 only gets a
                    // handler.
                    this.DeleteInstanceMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.DeleteInstanceMenuItem).Click += this.OnDeleteInstance;
                }
                break;
            case 48:
                {
                    this.WipeMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.WipeMenuItem).Click += this.OnWipeServer;
                }
                break;
            case 49:
                {
                    this.UninstallMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.UninstallMenuItem).Click += this.OnUninstall;
                }
                break;
            case 50:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element50 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element50).Click += this.OnRemoveFromLibrary;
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
                    this.SimSeparator = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator>(target);
                }
                break;
            case 53:
                {
                    // SimMenuItem is the one item in this group that pairs a field with a Click
                    // handler and a field-backed separator (SimSeparator, ID 52).
                    this.SimMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.SimMenuItem).Click += this.OnSimulate;
                }
                break;
            case 54:
                {
                    // TrayIcon is an H.NotifyIcon TaskbarIcon, an icon in the notification area.
                    // It is only stored here. The Opening event of a flyout is subscribed
                    // separately at ID 233.
                    this.TrayIcon = global::WinRT.CastExtensions.As<global::H.NotifyIcon.TaskbarIcon>(target);
                }
                break;
            case 55:
                {
                    // TitleStrip, BodyGrid, OverLimitBanner and FirstRunOverlay (IDs 55 to 58) are
                    // layout elements stored as fields with no events attached.
                    this.TitleStrip = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 56:
                {
                    this.BodyGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 57:
                {
                    this.OverLimitBanner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 58:
                {
                    this.FirstRunOverlay = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 59:
                {
                    // Taps on the palette overlay go to OnPaletteScrimTapped. If the Border at ID
                    // 61 sits inside this overlay, a tap on the border bubbles up to the overlay
                    // too, because Tapped is a routed event, unless OnPaletteSurfaceTapped marks
                    // it handled.
                    this.PaletteOverlay = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)this.PaletteOverlay).Tapped += this.OnPaletteScrimTapped;
                }
                break;
            case 60:
                {
                    this.RedesignRoot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 61:
                {
                    // The palette surface border is not stored. Its Tapped handler is the only
                    // wiring it gets.
                    global::Microsoft.UI.Xaml.Controls.Border element61 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)element61).Tapped += this.OnPaletteSurfaceTapped;
                }
                break;
            case 62:
                {
                    // PaletteBox gets two subscriptions. TextChanged fires after each change to
                    // the text and KeyDown fires for each key press, so typing one character can
                    // run both handlers.
                    this.PaletteBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    ((global::Microsoft.UI.Xaml.Controls.TextBox)this.PaletteBox).TextChanged += this.OnPaletteTextChanged;
                    ((global::Microsoft.UI.Xaml.UIElement)this.PaletteBox).KeyDown += this.OnPaletteKeyDown;
                }
                break;
            case 63:
                {
                    // ItemClick on a ListView fires only while its IsItemClickEnabled property is
                    // true. SelectionChanged is not subscribed for this list.
                    this.PaletteList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.PaletteList).ItemClick += this.OnPaletteResultClicked;
                }
                break;
            case 67:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element67 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element67).Click += this.OnDismissFirstRun;
                }
                break;
            case 68:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element68 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element68).Click += this.OnFirstRunPickAGame;
                }
                break;
            case 71:
                {
                    // FirstRunResultsList is stored without events, so the handlers at IDs 68 and
                    // 73 have to use this field if they read the list.
                    this.FirstRunResultsList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                }
                break;
            case 72:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element72 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element72).Click += this.OnDismissFirstRun;
                }
                break;
            case 73:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element73 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element73).Click += this.OnAddAllFirstRun;
                }
                break;
            case 79:
                {
                    // The add-game button keeps no field. OnAddGame is its only connection.
                    global::Microsoft.UI.Xaml.Controls.Button element79 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element79).Click += this.OnAddGame;
                }
                break;
            case 80:
                {
                    // StatusText is stored so that code can write status messages into it.
                    this.StatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 81:
                {
                    // HyperlinkButton derives from ButtonBase, which is why its Click is reached
                    // through that cast. UpdateReadyLink is also kept as a field.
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
                    // A ScaleTransform is not a UIElement, but it still gets a connection ID and a
                    // field. That lets code change its scale values directly.
                    this.DownloadsButtonScale = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.ScaleTransform>(target);
                }
                break;
            case 84:
                {
                    // DownloadsBadge and DownloadsBadgeText (IDs 84 and 85) are stored separately,
                    // so the badge frame and its text can be changed independently.
                    this.DownloadsBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 85:
                {
                    this.DownloadsBadgeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 86:
                {
                    // The compact download views (IDs 86 to 89) and the expanded ones (IDs 107 to
                    // 111) are separate elements. Changing one set leaves the other as it was.
                    this.NoActiveDownloadsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 87:
                {
                    this.ActiveDownloadsList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                }
                break;
            case 88:
                {
                    this.NoDownloadHistoryText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 89:
                {
                    this.DownloadHistoryList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                }
                break;
            case 90:
                {
                    // OnClearDownloadHistory is wired here and again at ID 109, so the compact and
                    // expanded views clear history through one handler.
                    global::Microsoft.UI.Xaml.Controls.Button element90 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element90).Click += this.OnClearDownloadHistory;
                }
                break;
            case 91:
                {
                    // OnExpandDownloads here and OnMinimizeDownloads at ID 112 are the two buttons
                    // that switch between the compact and expanded download views.
                    global::Microsoft.UI.Xaml.Controls.Button element91 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element91).Click += this.OnExpandDownloads;
                }
                break;
            case 92:
                {
                    // OverLimitBannerText is the text inside OverLimitBanner (ID 57). Both are
                    // fields, so the banner's visibility and its message can be set separately.
                    this.OverLimitBannerText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 93:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element93 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element93).Click += this.OnChooseWhichToKeep;
                }
                break;
            case 94:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element94 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element94).Click += this.OnOverLimitRenewClicked;
                }
                break;
            case 95:
                {
                    // A ColumnDefinition is not a UIElement, so it cannot raise input events.
                    // Storing it gives code access to its width.
                    this.SidebarColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                }
                break;
            case 96:
                {
                    this.ConfigPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 97:
                {
                    this.ConfigNote = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 98:
                {
                    // ConfigSaveButton is both stored and wired to OnSaveConfig, so code can
                    // change the button as well as respond to clicks on it.
                    this.ConfigSaveButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ConfigSaveButton).Click += this.OnSaveConfig;
                }
                break;
            case 99:
                {
                    this.ConfigContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 100:
                {
                    this.ConfigTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 101:
                {
                    // The close button for the config panel keeps no field. OnCloseConfig is its
                    // only link.
                    global::Microsoft.UI.Xaml.Controls.Button element101 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element101).Click += this.OnCloseConfig;
                }
                break;
            case 102:
                {
                    this.DetailHeroRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 103:
                {
                    // Loaded fires when HomePanel joins the live visual tree. It can fire again if
                    // the element is removed and added back, so OnHomeLoaded may run more than
                    // once.
                    this.HomePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.HomePanel).Loaded += this.OnHomeLoaded;
                }
                break;
            case 104:
                {
                    this.PulsePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 105:
                {
                    this.ModsView = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 106:
                {
                    this.DownloadsView = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 107:
                {
                    this.NoDownloadHistoryTextExpanded = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 108:
                {
                    this.DownloadHistoryListExpanded = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                }
                break;
            case 109:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element109 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element109).Click += this.OnClearDownloadHistory;
                }
                break;
            case 110:
                {
                    this.NoActiveDownloadsTextExpanded = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 111:
                {
                    this.ActiveDownloadsListExpanded = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                }
                break;
            case 112:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element112 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element112).Click += this.OnMinimizeDownloads;
                }
                break;
            case 113:
                {
                    // StoreWeb, HomeWeb (ID 115) and ModsWeb (ID 124) are three separate WebView2
                    // controls, each stored as its own field with no events attached here.
                    this.StoreWeb = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.WebView2>(target);
                }
                break;
            case 114:
                {
                    this.PulseContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 115:
                {
                    this.HomeWeb = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.WebView2>(target);
                }
                break;
            case 116:
                {
                    // ConsolePanel, BasicPanel, AdvancedPanel, EventsPanel, ModsPanel and
                    // SchedulesPanel (IDs 116 to 121) are stored without events.
                    this.ConsolePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 117:
                {
                    this.BasicPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 118:
                {
                    this.AdvancedPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 119:
                {
                    this.EventsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 120:
                {
                    this.ModsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 121:
                {
                    this.SchedulesPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 122:
                {
                    this.SchedulesContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 123:
                {
                    // ScheduleAddButton is kept as a field and also wired to OnAddSchedule.
                    this.ScheduleAddButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ScheduleAddButton).Click += this.OnAddSchedule;
                }
                break;
            case 124:
                {
                    this.ModsWeb = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.WebView2>(target);
                }
                break;
            case 125:
                {
                    this.EventsContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 126:
                {
                    // EventsClearButton is stored and wired to OnClearEvents, next to
                    // EventsContent (ID 125).
                    this.EventsClearButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.EventsClearButton).Click += this.OnClearEvents;
                }
                break;
            case 127:
                {
                    this.AdvancedScroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                }
                break;
            case 128:
                {
                    this.SettingsNoteAdvanced = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 129:
                {
                    // The advanced and basic settings views share handlers: OnSaveSettings (IDs
                    // 129 and 135), OnReloadSettings (130 and 136) and OnRestoreDefaults (131 and
                    // 137). Inside each handler, only the sender shows which view's button was
                    // clicked.
                    this.SettingsSaveAdvanced = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsSaveAdvanced).Click += this.OnSaveSettings;
                }
                break;
            case 130:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element130 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element130).Click += this.OnReloadSettings;
                }
                break;
            case 131:
                {
                    this.SettingsDefaultsAdvanced = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsDefaultsAdvanced).Click += this.OnRestoreDefaults;
                }
                break;
            case 132:
                {
                    this.AdvancedContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 133:
                {
                    this.BasicScroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                }
                break;
            case 134:
                {
                    this.SettingsNote = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 135:
                {
                    this.SettingsSaveBasic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsSaveBasic).Click += this.OnSaveSettings;
                }
                break;
            case 136:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element136 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element136).Click += this.OnReloadSettings;
                }
                break;
            case 137:
                {
                    this.SettingsDefaultsBasic = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsDefaultsBasic).Click += this.OnRestoreDefaults;
                }
                break;
            case 138:
                {
                    // The copy-install-path button keeps no field. OnCopyInstallPath is its only
                    // wiring.
                    global::Microsoft.UI.Xaml.Controls.Button element138 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element138).Click += this.OnCopyInstallPath;
                }
                break;
            case 139:
                {
                    this.BasicContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 141:
                {
                    // OnCopyConsole is attached to an unstored button. The text it would copy
                    // lives in ConsoleBox, ID 142.
                    global::Microsoft.UI.Xaml.Controls.Button element141 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element141).Click += this.OnCopyConsole;
                }
                break;
            case 142:
                {
                    this.ConsoleBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                }
                break;
            case 143:
                {
                    this.ConsoleBannerHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 144:
                {
                    // Console input has two routes: KeyDown on ConsoleInputBox here and Click on
                    // ConsoleSendButton at ID 145. Each has its own handler.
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
                    // TabExpandButton runs OnToggleTabExpand. TabExpandIcon (ID 147) is stored
                    // separately so that code can change the icon's glyph.
                    this.TabExpandButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TabExpandButton).Click += this.OnToggleTabExpand;
                }
                break;
            case 147:
                {
                    this.TabExpandIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                }
                break;
            case 148:
                {
                    // Six tab buttons (IDs 148 to 153) all feed OnSelectTab, which can tell them
                    // apart only through the sender argument. Each button is also a field for
                    // comparison.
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
                    // TabRent is stored as a field but gets no Click handler in this method.
                    this.TabRent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                }
                break;
            case 156:
                {
                    // SizeChanged fires after layout changes HeroBanner's size, including the
                    // first layout pass, so OnHeroSizeChanged runs at least once when the banner
                    // first receives a size.
                    this.HeroBanner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.HeroBanner).SizeChanged += this.OnHeroSizeChanged;
                }
                break;
            case 161:
                {
                    // The network buttons (IDs 161 to 168) keep no fields. OnEditAddresses is
                    // attached twice, at IDs 166 and 168.
                    global::Microsoft.UI.Xaml.Controls.Button element161 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element161).Click += this.OnOpenPortsUpnp;
                }
                break;
            case 162:
                {
                    global::Microsoft.UI.Xaml.Controls.HyperlinkButton element162 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element162).Click += this.OnPortForwardHelp;
                }
                break;
            case 163:
                {
                    global::Microsoft.UI.Xaml.Controls.HyperlinkButton element163 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element163).Click += this.OnCopyLan;
                }
                break;
            case 165:
                {
                    global::Microsoft.UI.Xaml.Controls.HyperlinkButton element165 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element165).Click += this.OnCopyDns;
                }
                break;
            case 166:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element166 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element166).Click += this.OnEditAddresses;
                }
                break;
            case 167:
                {
                    global::Microsoft.UI.Xaml.Controls.HyperlinkButton element167 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element167).Click += this.OnCopyPublic;
                }
                break;
            case 168:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element168 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element168).Click += this.OnEditAddresses;
                }
                break;
            case 169:
                {
                    // This button keeps no field. Its Click handler is the only wiring.
                    global::Microsoft.UI.Xaml.Controls.Button element169 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element169).Click += this.OnEnablePalworldRest;
                }
                break;
            case 174:
                {
                    // Restart (ID 174) and managed-mode toggle (ID 180) buttons are wired only to
                    // their handlers.
                    global::Microsoft.UI.Xaml.Controls.Button element174 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element174).Click += this.OnRestartServer;
                }
                break;
            case 180:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element180 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element180).Click += this.OnToggleManaged;
                }
                break;
            case 181:
                {
                    // This grid is not stored, and OnSupervisorEyeLoaded runs on its Loaded event.
                    // The two ellipses inside the group (IDs 182 and 183) are fields so that code
                    // can change them.
                    global::Microsoft.UI.Xaml.Controls.Grid element181 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)element181).Loaded += this.OnSupervisorEyeLoaded;
                }
                break;
            case 182:
                {
                    this.SupervisorBloomEllipse = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                }
                break;
            case 183:
                {
                    this.SupervisorGlowEllipse = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                }
                break;
            case 188:
                {
                    // OnPrimaryAction and OnCancelDownload (ID 189) are attached to buttons that
                    // are not stored.
                    global::Microsoft.UI.Xaml.Controls.Button element188 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element188).Click += this.OnPrimaryAction;
                }
                break;
            case 189:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element189 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element189).Click += this.OnCancelDownload;
                }
                break;
            case 190:
                {
                    // The hero, logo and icon items come in set and reset pairs (IDs 190 to 195),
                    // each with its own handler and no field.
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element190 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element190).Click += this.OnSetCustomHero;
                }
                break;
            case 191:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element191 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element191).Click += this.OnResetHero;
                }
                break;
            case 192:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element192 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element192).Click += this.OnSetCustomLogo;
                }
                break;
            case 193:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element193 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element193).Click += this.OnResetLogo;
                }
                break;
            case 194:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element194 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element194).Click += this.OnSetCustomIcon;
                }
                break;
            case 195:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element195 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element195).Click += this.OnResetIcon;
                }
                break;
            case 196:
                {
                    // Rename and reset-name items (IDs 196 and 197) follow the same pattern of set
                    // and reset with handlers only.
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element196 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element196).Click += this.OnRenameServer;
                }
                break;
            case 197:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element197 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element197).Click += this.OnResetName;
                }
                break;
            case 199:
                {
                    // HeroLogoImage is stored so that code can assign its Source.
                    this.HeroLogoImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                }
                break;
            case 200:
                {
                    // ServerList gets two subscriptions. A click on an unselected item can raise
                    // both SelectionChanged and ItemClick, and ItemClick only fires while
                    // IsItemClickEnabled is true.
                    this.ServerList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ServerList).SelectionChanged += this.OnSelectionChanged;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.ServerList).ItemClick += this.OnServerItemClick;
                }
                break;
            case 201:
                {
                    // The resize grip is not stored. ManipulationDelta fires repeatedly during a
                    // drag and ManipulationCompleted fires once at the end. Both fire only when
                    // the element's ManipulationMode enables manipulation.
                    global::Fenrania.App.ColumnResizeGrip element201 = global::WinRT.CastExtensions.As<global::Fenrania.App.ColumnResizeGrip>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)element201).ManipulationDelta += this.OnSidebarResize;
                    ((global::Microsoft.UI.Xaml.UIElement)element201).ManipulationCompleted += this.OnSidebarResizeDone;
                }
                break;
            case 202:
                {
                    // SearchBox raises TextChanged after every edit, so OnSearchChanged runs once
                    // per change and not only when typing stops.
                    this.SearchBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    ((global::Microsoft.UI.Xaml.Controls.TextBox)this.SearchBox).TextChanged += this.OnSearchChanged;
                }
                break;
            case 204:
                {
                    // OptionsButton is only stored. The flyout at ID 205 gets an Opening handler
                    // so that its items can be adjusted before display.
                    this.OptionsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                }
                break;
            case 205:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyout element205 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)element205).Opening += this.OnOptionsMenuOpening;
                }
                break;
            case 208:
                {
                    // ToggleMenuFlyoutItem derives from MenuFlyoutItem, which is why Click is
                    // reached through that cast. The item is also stored so that its checked state
                    // can be read or set.
                    this.OptionsStartupToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.OptionsStartupToggle).Click += this.ToggleStartupMenu;
                }
                break;
            case 209:
                {
                    this.OptionsRedesignToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.OptionsRedesignToggle).Click += this.ToggleRedesignMenu;
                }
                break;
            case 212:
                {
                    // The navigation tabs (IDs 212 to 215) each have their own handler, unlike the
                    // shared OnSelectTab buttons, and each is stored as a field.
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
                    // AccountStrip, SignInButton and AccountButton (IDs 216 to 218) are stored.
                    // Only SignInButton gets a Click handler.
                    this.AccountStrip = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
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
                    this.AccountButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                }
                break;
            case 221:
                {
                    // AccountMenuFlyout is both stored and given an Opening handler. The tier,
                    // email, renewal and license items (IDs 222 to 225) are fields, so the handler
                    // can fill them in before the menu is shown.
                    this.AccountMenuFlyout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)this.AccountMenuFlyout).Opening += this.OnAccountMenuOpening;
                }
                break;
            case 222:
                {
                    this.AccountTierMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                }
                break;
            case 223:
                {
                    this.AccountEmailMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                }
                break;
            case 224:
                {
                    this.AccountRenewalMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                }
                break;
            case 225:
                {
                    // The license item is the one account field that also takes a Click, which
                    // goes to OnCopyLicenseKey.
                    this.AccountLicenseMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.AccountLicenseMenuItem).Click += this.OnCopyLicenseKey;
                }
                break;
            case 226:
                {
                    // The account action items (IDs 226 to 230) keep no fields. Each is reachable
                    // only through its Click handler.
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element226 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element226).Click += this.OnOpenAccountView;
                }
                break;
            case 227:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element227 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element227).Click += this.OnUpgradeClicked;
                }
                break;
            case 228:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element228 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element228).Click += this.OnManageBillingClicked;
                }
                break;
            case 229:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element229 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element229).Click += this.OnRefreshAccount;
                }
                break;
            case 230:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element230 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element230).Click += this.OnSignOut;
                }
                break;
            case 231:
                {
                    // TitleMark and TitleText are stored so that code can set the title image and
                    // text.
                    this.TitleMark = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                }
                break;
            case 232:
                {
                    this.TitleText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 233:
                {
                    // This flyout is not stored. OnTrayMenuOpening runs before it is shown.
                    global::Microsoft.UI.Xaml.Controls.MenuFlyout element233 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)element233).Opening += this.OnTrayMenuOpening;
                }
                break;
            case 235:
                {
                    // StartupToggle is stored without a Click handler, separate from
                    // OptionsStartupToggle at ID 208, which runs ToggleStartupMenu.
                    this.StartupToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
                }
                break;
            }
            // Runs at the end of every call, whatever the ID, including IDs that matched no case.
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
