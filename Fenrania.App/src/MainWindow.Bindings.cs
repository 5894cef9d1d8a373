/*
 * Connects the main window's controls to its view model in code rather than in markup. List
 * sources and menu and tray commands are assigned directly. Every displayed value gets a one-way
 * binding built by one helper, whose source is whatever Vm holds at that moment. Paths that begin
 * with SelectedServer read through the selected server, so the detail pane follows the current
 * selection without being rebound. A small nested converter turns boolean properties into
 * Visibility. InitializeViewBindings therefore has to run after the named controls exist and after
 * Vm is set.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Shapes;
using Fenrania.Core.Mods;
namespace Fenrania.App;

public sealed partial class MainWindow : IModStager
{
    /// <summary>
    /// Shared by every boolean-to-Visibility binding. One instance is enough because the converter
    /// keeps no state.
    /// </summary>
    private static readonly IValueConverter BoolToVisibility = new BoolToVisibilityConverter();

    /// <summary>
    /// Connects the window's controls to the view model and to the window's own commands.
    /// Lists and commands are assigned once; everything else follows the view model.
    /// </summary>
    private void InitializeViewBindings()
    {
        PaletteList.ItemsSource = PaletteResults;
        // PaletteResults belongs to the window, so it is attached even when there is no view
        // model. The view-model lists are attached only when Vm exists. ItemsSource is set once,
        // so if the view model later swaps in a new collection object, the lists keep showing the
        // old one.
        if (Vm is not null)
        {
            FirstRunResultsList.ItemsSource = Vm.FirstRunFindings;
            ServerList.ItemsSource = Vm.FilteredServers;
        }

        // The menu item and the tray item share one command instance, so both reflect the same
        // CanExecute state.
        PublicAddressMenuItem.Command = PublicAddressCommand;
        TrayPublicAddressItem.Command = PublicAddressCommand;
        FirewallMenuItem.Command = FirewallCommand;
        TrayFirewallItem.Command = FirewallCommand;
        TrayOpenItem.Command = OpenCommand;
        StartupToggle.Command = StartupCommand;
        TrayQuitItem.Command = QuitCommand;

        // First-run overlay
        BindToVm(FirstRunOverlay, UIElement.VisibilityProperty, "ShowFirstRunOverlay");
        BindToVm(FirstRunPanel, UIElement.VisibilityProperty, "ShowFirstRunPanel");
        BindToVm(FirstRunEmptyState, UIElement.VisibilityProperty, "ShowFirstRunEmptyState");
        BindToVm(FirstRunHeader, TextBlock.TextProperty, "FirstRunHeaderText");
        BindToVm(FirstRunCount, TextBlock.TextProperty, "FirstRunCountText");
        // FirstRunScanComplete is a bool and needs the converter. The Show… paths above carry no
        // converter, so their values must already be assignable to Visibility.
        BindToVm(FirstRunCount, UIElement.VisibilityProperty, "FirstRunScanComplete", BoolToVisibility);
        BindToVm(FirstRunDoneButton, UIElement.VisibilityProperty, "FirstRunScanComplete", BoolToVisibility);

        // Detail pane
        BindToVm(DetailPane, UIElement.VisibilityProperty, "DetailVisibility");
        // The same install path feeds both the tooltip and the text, so a path too long to show in
        // full can still be read on hover.
        BindToVm(InstallPathHost, ToolTipService.ToolTipProperty, "SelectedServer.InstallPath");
        BindToVm(InstallPathText, TextBlock.TextProperty, "SelectedServer.InstallPath");
        // This binds opacity rather than visibility, so the label keeps its place in the layout
        // while it is dimmed.
        BindToVm(SupervisorLabel, UIElement.OpacityProperty, "SelectedServer.SupervisorLabelOpacity");
        BindToVm(ForwardPortsPanel, UIElement.VisibilityProperty, "SelectedServer.ForwardPortsVisibility");
        BindToVm(PortForwardCaptionText, TextBlock.TextProperty, "SelectedServer.PortForwardCaption");
        // The caption and the port list share one brush, so they always change colour together.
        BindToVm(PortForwardCaptionText, TextBlock.ForegroundProperty, "SelectedServer.PortForwardBrush");
        BindToVm(PortForwardPortsText, TextBlock.ForegroundProperty, "SelectedServer.PortForwardBrush");
        BindToVm(PortForwardPortsText, TextBlock.TextProperty, "SelectedServer.PortForwardPorts");
        BindToVm(PortForwardPortsText, UIElement.VisibilityProperty, "SelectedServer.PortForwardPortsVisibility");
        BindToVm(OpenPortsButton, UIElement.VisibilityProperty, "SelectedServer.OpenPortsButtonVisibility");
        BindToVm(LanAddressButton, ContentControl.ContentProperty, "SelectedServer.LanAddress");
        BindToVm(LanAddressButton, UIElement.VisibilityProperty, "SelectedServer.LanVisibility");
        BindToVm(CopiedIndicator, UIElement.VisibilityProperty, "SelectedServer.CopiedVisibility");
        BindToVm(DnsAddressButton, ContentControl.ContentProperty, "SelectedServer.DnsAddress");
        BindToVm(DnsAddressButton, UIElement.VisibilityProperty, "SelectedServer.DnsVisibility");
        BindToVm(PublicAddressButton, ContentControl.ContentProperty, "SelectedServer.PublicAddress");
        BindToVm(PublicAddressButton, UIElement.VisibilityProperty, "SelectedServer.PublicVisibility");
        BindToVm(EnablePalworldRestButton, UIElement.VisibilityProperty, "SelectedServer.EnablePalworldRestVisibility");
        BindToVm(VersionNamePanel, UIElement.VisibilityProperty, "SelectedServer.VersionNameVisibility");
        BindToVm(BuildIdPanel, UIElement.VisibilityProperty, "SelectedServer.BuildIdVisibility");
        BindToVm(FaultedBanner, UIElement.VisibilityProperty, "SelectedServer.FaultedVisibility");
        BindToVm(DrainStatusText, TextBlock.TextProperty, "SelectedServer.DrainStatus");
        BindToVm(DrainStatusText, UIElement.VisibilityProperty, "SelectedServer.DrainStatusVisibility");
        // Run is not a UIElement, so only its text follows the server; its visibility follows the
        // surrounding element. Run.Text is no dependency property, so it is set in code.
        FollowSelectedRuns();
        BindToVm(SupervisorToggle, Control.IsEnabledProperty, "SelectedServer.SupervisorEnabled");
        BindToVm(SupervisorToggle, ToolTipService.ToolTipProperty, "SelectedServer.SupervisorTip");
        BindToVm(SupervisorBloomEllipse, Shape.FillProperty, "SelectedServer.SupervisorBloom");
        BindToVm(SupervisorGlowEllipse, Shape.FillProperty, "SelectedServer.SupervisorGlow");
        BindToVm(SupervisorPupilEllipse, Shape.FillProperty, "SelectedServer.SupervisorPupil");
        BindToVm(KindText, TextBlock.TextProperty, "SelectedServer.Kind");
        BindToVm(SteamBadgeImage, Image.SourceProperty, "SelectedServer.SteamBadge");
        BindToVm(SteamBadgeImage, UIElement.VisibilityProperty, "SelectedServer.SteamSyncedVisibility");
        BindToVm(BootStatusLabel, TextBlock.TextProperty, "SelectedServer.BootStatusText");
        BindToVm(BootStatusLabel, UIElement.VisibilityProperty, "SelectedServer.BootStatusVisibility");
        BindToVm(BootStatusLabel, TextBlock.ForegroundProperty, "SelectedServer.BootStatusBrush");
        BindToVm(PrimaryActionButton, ContentControl.ContentProperty, "SelectedServer.PrimaryActionText");
        BindToVm(PrimaryActionButton, Control.BackgroundProperty, "SelectedServer.PrimaryActionBackground");
        BindToVm(PrimaryActionButton, Control.ForegroundProperty, "SelectedServer.PrimaryActionForeground");
        BindToVm(PrimaryActionButton, Control.IsEnabledProperty, "SelectedServer.PrimaryActionEnabled");
        BindToVm(CancelButton, UIElement.VisibilityProperty, "SelectedServer.CancelVisibility");
        BindToVm(HeroImageView, Image.SourceProperty, "SelectedServer.HeroImage");
        BindToVm(HeroImageView, UIElement.VisibilityProperty, "SelectedServer.HeroVisibility");
        BindToVm(HeroLogoImage, Image.SourceProperty, "SelectedServer.HeroLogo");
        BindToVm(HeroLogoImage, UIElement.VisibilityProperty, "SelectedServer.HeroLogoVisibility");

        // Sync status and account
        BindToVm(SyncStatusPanel, ToolTipService.ToolTipProperty, "SyncStatusTip");
        BindToVm(SyncStatusDot, Shape.FillProperty, "SyncStatusBrush");
        BindToVm(SyncStatusLabel, TextBlock.ForegroundProperty, "SyncStatusBrush");
        BindToVm(SyncStatusLabel, TextBlock.TextProperty, "SyncStatusText");
        // The two account panels are bound to separate properties, and nothing here keeps them
        // exclusive. If IsSignedIn and IsSignedOut were both true, both panels would show.
        BindToVm(SignedOutPanel, UIElement.VisibilityProperty, "IsSignedOut", BoolToVisibility);
        BindToVm(SignedInPanel, UIElement.VisibilityProperty, "IsSignedIn", BoolToVisibility);
        BindToVm(AccountDisplayTextBlock, TextBlock.TextProperty, "AccountDisplayText");
        BindToVm(AccountInitialText, TextBlock.TextProperty, "AccountInitial");
    }

    /// <summary>
    /// Source is read from Vm when this method is called, so reassigning Vm later leaves existing
    /// bindings on the old object. OneWay means control changes never write back to the view model.
    /// A null converter passes the raw value through unchanged.
    /// </summary>
    private void BindToVm(DependencyObject target, DependencyProperty property, string path, IValueConverter converter = null)
    {
        BindingOperations.SetBinding(target, property, new Binding
        {
            Source = Vm,
            Path = new PropertyPath(path),
            Mode = BindingMode.OneWay,
            Converter = converter,
        });
    }

    private sealed class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// WinUI calls this for each value that reaches a binding which names this converter.
        /// targetType, parameter and language are ignored.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // The pattern 'is true' matches only a boxed true. False, null (for example, from an
            // unresolved path) and any non-bool value all give Collapsed.
            return value is true ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            // Visible maps back to true and anything else, including null, maps to false. The
            // one-way bindings in this window do not call it.
            return value is Visibility visibility && visibility == Visibility.Visible;
        }
    }
}
