// Linux-only stand-in for what the XAML compiler generates from the .xaml files on Windows
// (*.g.i.cs, *.g.cs, XamlTypeInfo.g.cs): each page's InitializeComponent and its x:Name fields.
// XamlCompiler.exe cannot run on Linux, so this lets the app's C# compile there; it follows the
// .xaml files (x:Class, x:Name, element type) and is never built on Windows.
#nullable disable
#pragma warning disable CS0169, CS0649

namespace Fenrania.App
{
    /// <summary>What each page's generated InitializeComponent does: load its markup once.</summary>
    internal static class XamlStandIn
    {
        /// <summary>
        /// Every page's InitializeComponent calls this with that page's own _contentLoaded field
        /// passed by ref, so the check and the set below change the flag stored in that page
        /// object. xaml is the markup's path from the package root, given without a leading slash.
        /// </summary>
        public static void Load(object page, ref bool loaded, string xaml)
        {
            // A second InitializeComponent call on the same object returns here, so its markup is
            // never applied to it twice.
            if (loaded) return;
            // The flag is set before LoadComponent runs, so it already reads true while the markup
            // loads and stays true if loading throws.
            loaded = true;
            global::Microsoft.UI.Xaml.Application.LoadComponent(page, new global::System.Uri("ms-appx:///" + xaml), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }
    }
}

namespace Fenrania.App
{
    partial class MainWindow
    {
        /// <summary>
        /// InitializeComponent passes this to Load by ref; it is false until the first call and
        /// then stays true for the life of the window.
        /// </summary>
        private bool _contentLoaded;
        private global::Microsoft.UI.Xaml.Controls.Grid RootGrid;
        /// <summary>
        /// Backup, Restore and Wipe are shown or collapsed together by OnServerMoreMenuOpening,
        /// depending on whether the selected server has a data profile.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem BackupMenuItem;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem RestoreMenuItem;
        /// <summary>
        /// Rescan, Uninstall and Repair follow the selected server's IsInstalled flag each time the
        /// server menu opens.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem RescanMenuItem;
        /// <summary>
        /// Visible when either the data-profile items or the installed items are, so no separator
        /// sits above a group with nothing shown.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator MaintSeparator;
        /// <summary>
        /// Shown only when the selected server is a group child.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem DeleteInstanceMenuItem;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem WipeMenuItem;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem UninstallMenuItem;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem RepairMenuItem;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator SimSeparator;
        /// <summary>
        /// Its text is rewritten to "Simulate" or "Stop simulating" from the selected server's
        /// Simulated flag every time the menu opens.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem SimMenuItem;
        private global::H.NotifyIcon.TaskbarIcon TrayIcon;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem TrayOpenItem;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem TrayPublicAddressItem;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem TrayFirewallItem;
        private global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem StartupToggle;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem TrayQuitItem;
        private global::Microsoft.UI.Xaml.Controls.Grid TitleStrip;
        private global::Microsoft.UI.Xaml.Controls.Image TitleMark;
        private global::Microsoft.UI.Xaml.Controls.TextBlock TitleText;
        private global::Microsoft.UI.Xaml.Controls.Button TabHome;
        private global::Microsoft.UI.Xaml.Controls.Button TabGame;
        private global::Microsoft.UI.Xaml.Controls.Button TabPulse;
        private global::Microsoft.UI.Xaml.Controls.Button TabModsNav;
        private global::Microsoft.UI.Xaml.Controls.StackPanel SyncStatusPanel;
        private global::Microsoft.UI.Xaml.Shapes.Ellipse SyncStatusDot;
        private global::Microsoft.UI.Xaml.Controls.TextBlock SyncStatusLabel;
        private global::Microsoft.UI.Xaml.Controls.Button DownloadsButton;
        private global::Microsoft.UI.Xaml.Media.ScaleTransform DownloadsButtonScale;
        private global::Microsoft.UI.Xaml.Controls.Border DownloadsBadge;
        private global::Microsoft.UI.Xaml.Controls.TextBlock DownloadsBadgeText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock NoActiveDownloadsText;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl ActiveDownloadsList;
        private global::Microsoft.UI.Xaml.Controls.TextBlock NoDownloadHistoryText;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl DownloadHistoryList;
        private global::Microsoft.UI.Xaml.Controls.Button OptionsButton;
        private global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem OptionsStartupToggle;
        private global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem OptionsRedesignToggle;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem PublicAddressMenuItem;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem FirewallMenuItem;
        private global::Microsoft.UI.Xaml.Controls.StackPanel AccountStrip;
        private global::Microsoft.UI.Xaml.Controls.StackPanel SignedOutPanel;
        private global::Microsoft.UI.Xaml.Controls.Button SignInButton;
        private global::Microsoft.UI.Xaml.Controls.StackPanel SignedInPanel;
        private global::Microsoft.UI.Xaml.Controls.Button AccountButton;
        private global::Microsoft.UI.Xaml.Controls.TextBlock AccountInitialText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock AccountDisplayTextBlock;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyout AccountMenuFlyout;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem AccountTierMenuItem;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem AccountEmailMenuItem;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem AccountRenewalMenuItem;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem AccountLicenseMenuItem;
        private global::Microsoft.UI.Xaml.Controls.Border OverLimitBanner;
        private global::Microsoft.UI.Xaml.Controls.TextBlock OverLimitBannerText;
        private global::Microsoft.UI.Xaml.Controls.Grid BodyGrid;
        /// <summary>
        /// OnSidebarResize sets its Width from the current ActualWidth plus the drag's horizontal
        /// delta, clamped between SidebarMinWidth and SidebarMaxWidth, and OnSidebarResizeDone
        /// rounds it to whole pixels when the drag ends.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.ColumnDefinition SidebarColumn;
        /// <summary>
        /// OnSearchChanged copies its Text into Vm.SearchText on every change.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.TextBox SearchBox;
        /// <summary>
        /// Holds both GroupHeaderViewModel and ServerRowViewModel items; selecting a header is
        /// ignored by OnSelectionChanged, while clicking one toggles that group's collapse.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.ListView ServerList;
        private global::Microsoft.UI.Xaml.Controls.Grid DetailPane;
        /// <summary>
        /// Collapsed by OnToggleTabExpand while the tabs are expanded and visible again when they
        /// are folded back.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Grid DetailHeroRow;
        /// <summary>
        /// OnHeroSizeChanged replaces its Clip with a rectangle of the banner's new size on every
        /// size change.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Border HeroBanner;
        private global::Microsoft.UI.Xaml.Controls.Image HeroImageView;
        private global::Microsoft.UI.Xaml.Controls.Image HeroLogoImage;
        private global::Microsoft.UI.Xaml.Controls.Button PrimaryActionButton;
        private global::Microsoft.UI.Xaml.Controls.Button CancelButton;
        private global::Microsoft.UI.Xaml.Controls.Button SupervisorToggle;
        /// <summary>
        /// The storyboard that OnSupervisorEyeLoaded starts once animates its Opacity back and
        /// forth between 0.35 and 1.
        /// </summary>
        private global::Microsoft.UI.Xaml.Shapes.Ellipse SupervisorBloomEllipse;
        private global::Microsoft.UI.Xaml.Shapes.Ellipse SupervisorGlowEllipse;
        private global::Microsoft.UI.Xaml.Shapes.Ellipse SupervisorPupilEllipse;
        private global::Microsoft.UI.Xaml.Controls.TextBlock SupervisorLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock KindText;
        private global::Microsoft.UI.Xaml.Controls.Image SteamBadgeImage;
        private global::Microsoft.UI.Xaml.Controls.TextBlock BootStatusLabel;
        private global::Microsoft.UI.Xaml.Controls.Border FaultedBanner;
        private global::Microsoft.UI.Xaml.Controls.TextBlock DrainStatusText;
        /// <summary>
        /// CpuRun, MemRun, PlayerRun, BuildIdRun and VersionNameRun are all set together by
        /// OnRunsRowChanged from the selected row, and each is blank when nothing is selected.
        /// </summary>
        private global::Microsoft.UI.Xaml.Documents.Run CpuRun;
        private global::Microsoft.UI.Xaml.Documents.Run MemRun;
        private global::Microsoft.UI.Xaml.Documents.Run PlayerRun;
        private global::Microsoft.UI.Xaml.Controls.StackPanel VersionNamePanel;
        private global::Microsoft.UI.Xaml.Documents.Run VersionNameRun;
        private global::Microsoft.UI.Xaml.Controls.StackPanel BuildIdPanel;
        private global::Microsoft.UI.Xaml.Documents.Run BuildIdRun;
        private global::Microsoft.UI.Xaml.Controls.HyperlinkButton LanAddressButton;
        private global::Microsoft.UI.Xaml.Controls.HyperlinkButton DnsAddressButton;
        private global::Microsoft.UI.Xaml.Controls.HyperlinkButton PublicAddressButton;
        private global::Microsoft.UI.Xaml.Controls.TextBlock CopiedIndicator;
        private global::Microsoft.UI.Xaml.Controls.Button EnablePalworldRestButton;
        private global::Microsoft.UI.Xaml.Controls.StackPanel ForwardPortsPanel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PortForwardCaptionText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PortForwardPortsText;
        private global::Microsoft.UI.Xaml.Controls.Button OpenPortsButton;
        /// <summary>
        /// TabConsole, TabBasic, TabAdvanced, TabEvents, TabMods and TabSchedules are paired with
        /// their panels in OnSelectTab; the clicked one turns SemiBold and only its panel stays
        /// visible.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Button TabConsole;
        private global::Microsoft.UI.Xaml.Controls.Button TabBasic;
        private global::Microsoft.UI.Xaml.Controls.Button TabAdvanced;
        private global::Microsoft.UI.Xaml.Controls.Button TabEvents;
        private global::Microsoft.UI.Xaml.Controls.Button TabMods;
        private global::Microsoft.UI.Xaml.Controls.Button TabSchedules;
        private global::Microsoft.UI.Xaml.Controls.Button TabRent;
        private global::Microsoft.UI.Xaml.Controls.Button TabExpandButton;
        /// <summary>
        /// OnToggleTabExpand swaps its Glyph between two icon code points each time _tabExpanded
        /// flips.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.FontIcon TabExpandIcon;
        private global::Microsoft.UI.Xaml.Controls.Grid ConsolePanel;
        /// <summary>
        /// RedrawConsole replaces its whole Text with the attached row's lines joined by newlines,
        /// then scrolls the first ScrollViewer found inside it to the bottom.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.TextBox ConsoleBox;
        /// <summary>
        /// Emptied on every AttachConsole and refilled with an RCON enable button, or a token box
        /// and save button, when the server's console still needs setup.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.StackPanel ConsoleBannerHost;
        /// <summary>
        /// Enabled together with ConsoleSendButton only for a Stdin or Remote console; pressing
        /// Enter in it sends the trimmed text.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.TextBox ConsoleInputBox;
        private global::Microsoft.UI.Xaml.Controls.Button ConsoleSendButton;
        private global::Microsoft.UI.Xaml.Controls.Grid BasicPanel;
        private global::Microsoft.UI.Xaml.Controls.ScrollViewer BasicScroll;
        /// <summary>
        /// SettingsNote, SettingsNoteAdvanced and ConfigNote all get the same text from
        /// PopulateConfig, chosen by whether the server is running.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.TextBlock SettingsNote;
        private global::Microsoft.UI.Xaml.Controls.StackPanel InstallPathHost;
        private global::Microsoft.UI.Xaml.Controls.TextBlock InstallPathText;
        /// <summary>
        /// FillFields puts one input per field of the curated form here, each carrying its
        /// ConfigFieldValue in Tag; OnSaveSettings reads them back when SettingsSaveBasic raised
        /// the save.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.StackPanel BasicContent;
        /// <summary>
        /// OnSaveSettings compares its sender with this button by reference; any other sender saves
        /// AdvancedContent instead.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Button SettingsSaveBasic;
        /// <summary>
        /// Enabled together with SettingsDefaultsAdvanced only when a config file is known and
        /// Vm.HasDefaults reports captured defaults for it.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Button SettingsDefaultsBasic;
        private global::Microsoft.UI.Xaml.Controls.Grid AdvancedPanel;
        private global::Microsoft.UI.Xaml.Controls.ScrollViewer AdvancedScroll;
        private global::Microsoft.UI.Xaml.Controls.TextBlock SettingsNoteAdvanced;
        /// <summary>
        /// Filled from the config view's AllSettings form, whereas BasicContent is filled from the
        /// curated Form.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.StackPanel AdvancedContent;
        private global::Microsoft.UI.Xaml.Controls.Button SettingsSaveAdvanced;
        private global::Microsoft.UI.Xaml.Controls.Button SettingsDefaultsAdvanced;
        private global::Microsoft.UI.Xaml.Controls.Grid EventsPanel;
        private global::Microsoft.UI.Xaml.Controls.Button EventsClearButton;
        /// <summary>
        /// PopulateEvents fills this with one timeline line per event, at most 300.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.StackPanel EventsContent;
        private global::Microsoft.UI.Xaml.Controls.Grid ModsPanel;
        private global::Microsoft.UI.Xaml.Controls.WebView2 ModsWeb;
        private global::Microsoft.UI.Xaml.Controls.Grid SchedulesPanel;
        private global::Microsoft.UI.Xaml.Controls.Button ScheduleAddButton;
        /// <summary>
        /// Rebuilt by PopulateSchedules with one grid row per task (text, on/off switch, Run now,
        /// Delete), or with a single "No schedules yet." line.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.StackPanel SchedulesContent;
        private global::Microsoft.UI.Xaml.Controls.Grid HomePanel;
        private global::Microsoft.UI.Xaml.Controls.WebView2 HomeWeb;
        private global::Microsoft.UI.Xaml.Controls.Grid PulsePanel;
        private global::Microsoft.UI.Xaml.Controls.StackPanel PulseContent;
        private global::Microsoft.UI.Xaml.Controls.Grid ModsView;
        private global::Microsoft.UI.Xaml.Controls.WebView2 StoreWeb;
        private global::Microsoft.UI.Xaml.Controls.Grid DownloadsView;
        private global::Microsoft.UI.Xaml.Controls.TextBlock NoActiveDownloadsTextExpanded;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl ActiveDownloadsListExpanded;
        private global::Microsoft.UI.Xaml.Controls.TextBlock NoDownloadHistoryTextExpanded;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl DownloadHistoryListExpanded;
        /// <summary>
        /// OpenConfigPanel shows it only after PopulateConfig has filled it and sets _configOpen;
        /// OnCloseConfig hides it and clears the flag.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Grid ConfigPanel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ConfigTitle;
        /// <summary>
        /// Each PopulateConfig clears it and adds the launch-arguments box, a branch picker when
        /// more than one branch exists, and the raw file editor when the config has one.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.StackPanel ConfigContent;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ConfigNote;
        private global::Microsoft.UI.Xaml.Controls.Button ConfigSaveButton;
        /// <summary>
        /// Many handlers end by copying Vm.Status or a caught exception's message here.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.TextBlock StatusText;
        private global::Microsoft.UI.Xaml.Controls.HyperlinkButton UpdateReadyLink;
        private global::Microsoft.UI.Xaml.Controls.Grid RedesignRoot;
        private global::Microsoft.UI.Xaml.Controls.Grid FirstRunOverlay;
        private global::Microsoft.UI.Xaml.Controls.Grid FirstRunPanel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock FirstRunHeader;
        private global::Microsoft.UI.Xaml.Controls.TextBlock FirstRunCount;
        private global::Microsoft.UI.Xaml.Controls.ListView FirstRunResultsList;
        private global::Microsoft.UI.Xaml.Controls.Button FirstRunDoneButton;
        private global::Microsoft.UI.Xaml.Controls.StackPanel FirstRunEmptyState;
        private global::Microsoft.UI.Xaml.Controls.Grid PaletteOverlay;
        private global::Microsoft.UI.Xaml.Controls.TextBox PaletteBox;
        private global::Microsoft.UI.Xaml.Controls.ListView PaletteList;

        /// <summary>
        /// MainWindow.xaml is addressed at the package root, while the pages in Fenrania.App.Views
        /// pass paths under Views/.
        /// </summary>
        public void InitializeComponent() => global::Fenrania.App.XamlStandIn.Load(this, ref _contentLoaded, "MainWindow.xaml");

        // No x:Bind in the markup, so there is no binding connector.
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
    }
}

namespace Fenrania.App
{
    namespace Fenrania_App_XamlTypeInfo
    {
        /// <summary>Stand-in for the generated XAML type provider; Linux never looks types up.</summary>
        public sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
        {
            /// <summary>
            /// Both GetXamlType overloads return null for every argument, so any lookup through
            /// this provider finds no type.
            /// </summary>
            public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type) => null;
            public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName) => null;
            /// <summary>
            /// The empty collection expression yields an empty array, so the provider declares no
            /// xmlns definitions.
            /// </summary>
            public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions() => [];
        }
    }
}

namespace Fenrania.App.Views
{
    partial class AccountView
    {
        /// <summary>
        /// Each page class has its own flag, so loading one page's markup never marks another page,
        /// or another instance of the same page, as loaded.
        /// </summary>
        private bool _contentLoaded;
        private global::Microsoft.UI.Xaml.Controls.StackPanel LicensePanel;
        private global::Microsoft.UI.Xaml.Controls.Button RefreshButton;
        private global::Microsoft.UI.Xaml.Controls.TextBox LicenseKeyBox;
        private global::Microsoft.UI.Xaml.Controls.TextBlock EmailText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock RenewalText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock TierText;

        /// <summary>
        /// Loads Views/AccountView.xaml into this instance on its first call only.
        /// </summary>
        public void InitializeComponent() => global::Fenrania.App.XamlStandIn.Load(this, ref _contentLoaded, "Views/AccountView.xaml");
    }
}

namespace Fenrania.App.Views
{
    partial class FleetPulseStrip
    {
        private bool _contentLoaded;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl PulseItems;

        /// <summary>
        /// Same once-per-instance load, here for Views/FleetPulseStrip.xaml.
        /// </summary>
        public void InitializeComponent() => global::Fenrania.App.XamlStandIn.Load(this, ref _contentLoaded, "Views/FleetPulseStrip.xaml");
    }
}

namespace Fenrania.App.Views
{
    partial class KeepServerDialog
    {
        private bool _contentLoaded;
        private global::Microsoft.UI.Xaml.Controls.StackPanel OptionsPanel;

        /// <summary>
        /// Same once-per-instance load for Views/KeepServerDialog.xaml.
        /// </summary>
        public void InitializeComponent() => global::Fenrania.App.XamlStandIn.Load(this, ref _contentLoaded, "Views/KeepServerDialog.xaml");
    }
}

namespace Fenrania.App.Views
{
    partial class LibraryShelfView
    {
        private bool _contentLoaded;
        private global::Microsoft.UI.Xaml.Controls.GridView ShelfGrid;
        private global::Microsoft.UI.Xaml.Controls.TextBlock SummaryText;

        /// <summary>
        /// Same once-per-instance load for Views/LibraryShelfView.xaml.
        /// </summary>
        public void InitializeComponent() => global::Fenrania.App.XamlStandIn.Load(this, ref _contentLoaded, "Views/LibraryShelfView.xaml");
    }
}

namespace Fenrania.App.Views
{
    partial class LoginSplash
    {
        private bool _contentLoaded;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ConfigWarning;
        private global::Microsoft.UI.Xaml.Controls.StackPanel EmailStep;
        private global::Microsoft.UI.Xaml.Controls.TextBox EmailBox;
        private global::Microsoft.UI.Xaml.Controls.Button SendCodeButton;
        private global::Microsoft.UI.Xaml.Controls.Button DiscordButton;
        private global::Microsoft.UI.Xaml.Controls.Button SteamButton;
        private global::Microsoft.UI.Xaml.Controls.Button GoogleButton;
        private global::Microsoft.UI.Xaml.Controls.Button AppleButton;
        private global::Microsoft.UI.Xaml.Controls.StackPanel OtpStep;
        private global::Microsoft.UI.Xaml.Controls.TextBlock OtpHint;
        private global::Microsoft.UI.Xaml.Controls.TextBox CodeBox;
        private global::Microsoft.UI.Xaml.Controls.Button VerifyButton;
        private global::Microsoft.UI.Xaml.Controls.Button ChangeEmailButton;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ErrorText;
        private global::Microsoft.UI.Xaml.Controls.Button NotNowButton;

        /// <summary>
        /// Same once-per-instance load for Views/LoginSplash.xaml.
        /// </summary>
        public void InitializeComponent() => global::Fenrania.App.XamlStandIn.Load(this, ref _contentLoaded, "Views/LoginSplash.xaml");
    }
}

namespace Fenrania.App.Views
{
    partial class RedesignRootView
    {
        private bool _contentLoaded;
        private global::Microsoft.UI.Xaml.Controls.ContentControl PulseHost;
        private global::Microsoft.UI.Xaml.Controls.ContentControl ShelfHost;
        private global::Microsoft.UI.Xaml.Controls.ContentControl WorkspaceHost;

        /// <summary>
        /// Same once-per-instance load for Views/RedesignRootView.xaml.
        /// </summary>
        public void InitializeComponent() => global::Fenrania.App.XamlStandIn.Load(this, ref _contentLoaded, "Views/RedesignRootView.xaml");
    }
}

namespace Fenrania.App.Views
{
    partial class ServerWorkspaceView
    {
        private bool _contentLoaded;
        private global::Microsoft.UI.Xaml.Controls.ScrollViewer ContentScroll;
        private global::Microsoft.UI.Xaml.Controls.Image HeroIconImage;
        private global::Microsoft.UI.Xaml.Controls.TextBlock HeroName;
        private global::Microsoft.UI.Xaml.Shapes.Ellipse HeroDot;
        private global::Microsoft.UI.Xaml.Controls.TextBlock HeroStatusWord;
        private global::Microsoft.UI.Xaml.Controls.Button PlayStopButton;
        private global::Microsoft.UI.Xaml.Controls.Button RestartButton;
        private global::Microsoft.UI.Xaml.Controls.StackPanel LiveHeader;
        private global::Microsoft.UI.Xaml.Controls.FontIcon LiveChevron;
        private global::Microsoft.UI.Xaml.Controls.StackPanel LiveContent;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LivePlayers;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LiveCpu;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LiveMem;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LiveUptime;
        private global::Microsoft.UI.Xaml.Controls.StackPanel LiveAddresses;
        private global::Microsoft.UI.Xaml.Controls.StackPanel ConsoleHeader;
        private global::Microsoft.UI.Xaml.Controls.FontIcon ConsoleChevron;
        private global::Microsoft.UI.Xaml.Controls.StackPanel ConsoleContent;
        private global::Microsoft.UI.Xaml.Controls.ListView ConsoleList;
        /// <summary>
        /// Has the same name as MainWindow's ConsoleBannerHost but is a separate field of
        /// ServerWorkspaceView; MainWindow's AttachConsole changes only its own.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.StackPanel ConsoleBannerHost;
        private global::Microsoft.UI.Xaml.Controls.TextBox ConsoleInput;
        private global::Microsoft.UI.Xaml.Controls.Button ConsoleSendButton;
        private global::Microsoft.UI.Xaml.Controls.StackPanel SettingsHeader;
        private global::Microsoft.UI.Xaml.Controls.FontIcon SettingsChevron;
        private global::Microsoft.UI.Xaml.Controls.StackPanel SettingsContent;
        private global::Microsoft.UI.Xaml.Controls.StackPanel SettingsGroupsHost;
        private global::Microsoft.UI.Xaml.Controls.TextBox SettingsSearchBox;
        private global::Microsoft.UI.Xaml.Controls.CheckBox ChangedOnlyCheck;
        private global::Microsoft.UI.Xaml.Controls.ListView SettingsResultsList;
        private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton RawEditorToggle;
        private global::Microsoft.UI.Xaml.Controls.StackPanel RawEditorHost;
        private global::Microsoft.UI.Xaml.Controls.TextBlock RawEditorPath;
        private global::Microsoft.UI.Xaml.Controls.TextBox RawEditorBox;
        private global::Microsoft.UI.Xaml.Controls.StackPanel ModsHeader;
        private global::Microsoft.UI.Xaml.Controls.FontIcon ModsChevron;
        private global::Microsoft.UI.Xaml.Controls.StackPanel ModsContent;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ModsSummary;
        private global::Microsoft.UI.Xaml.Controls.ListView ModsList;
        private global::Microsoft.UI.Xaml.Controls.StackPanel BackupsHeader;
        private global::Microsoft.UI.Xaml.Controls.FontIcon BackupsChevron;
        private global::Microsoft.UI.Xaml.Controls.StackPanel BackupsContent;
        private global::Microsoft.UI.Xaml.Controls.StackPanel SchedulesHeader;
        private global::Microsoft.UI.Xaml.Controls.FontIcon SchedulesChevron;
        private global::Microsoft.UI.Xaml.Controls.StackPanel SchedulesContent;

        /// <summary>
        /// Same once-per-instance load for Views/ServerWorkspaceView.xaml.
        /// </summary>
        public void InitializeComponent() => global::Fenrania.App.XamlStandIn.Load(this, ref _contentLoaded, "Views/ServerWorkspaceView.xaml");
    }
}
