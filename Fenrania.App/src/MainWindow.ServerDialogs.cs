/*
 * Confirmation and edit dialogs that act on one server, either the one selected in the view model
 * or the one bound to a download row. Each handler builds a ContentDialog in code, awaits the
 * user's choice, calls the view model only on the confirming button, and then copies the view
 * model's resulting status into the status bar. Handlers that hand work to the view model also
 * pass a callback that queues actions on this window's DispatcherQueue, so follow-up work runs on
 * the UI thread.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Fenrania.Core.Mods;

namespace Fenrania.App;

public sealed partial class MainWindow : Window, IModStager
{
    private async void OnCancelDownload(object sender, RoutedEventArgs e)
    {
        // With no selected server, the handler returns before any dialog opens.
        if (Vm.SelectedServer is not { } server) return;
        var dlg = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Style = (Style)Application.Current.Resources["SleekDialog"],
            Title = "Cancel " + server.Name + " download?",
            Content = new TextBlock
            {
                Text = "This stops the download and aborts the job (not the same as Pause). Partly-downloaded files stay on disk, so starting again later resumes from where it left off.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = BodyFontSize
            },
            PrimaryButtonText = "Cancel download",
            CloseButtonText = "Keep downloading",
            DefaultButton = ContentDialogButton.Close
        };
        // Any result other than Primary, including the Close button or dismissing the dialog, ends
        // the handler without cancelling.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        // The lambda passed here queues each action on the window's dispatcher instead of running
        // it on the calling thread.
        Vm.CancelUpdate(server.Id, a => DispatcherQueue.TryEnqueue(() => a()));
        StatusText.Text = Vm.Status;
    }

    private async void OnDeleteInstance(object sender, RoutedEventArgs e)
    {
        // The instance is captured before the await, so the delete targets the server that was
        // selected when the dialog opened.
        if (Vm.SelectedServer is not { } server) return;
        var dlg = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Style = (Style)Application.Current.Resources["SleekDialog"],
            Title = "Delete " + server.Name + "?",
            Content = new TextBlock
            {
                Text = "This permanently deletes this server instance — its files, saves, and config. Other instances of the game are not affected. This can't be undone.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = BodyFontSize
            },
            PrimaryButtonText = "Delete instance",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        // The status is read only after the delete task completes, so it reflects that call's
        // outcome.
        await Vm.DeleteInstanceAsync(server.Id);
        StatusText.Text = Vm.Status;
    }

    private async void OnDownloadRowCancel(object sender, RoutedEventArgs e)
    {
        // The server comes from the clicked row's DataContext rather than the current selection,
        // so any row can be cancelled whether or not its server is selected.
        if (((FrameworkElement)sender).DataContext is not DownloadRowView row) return;
        string? id = row.ServerId;
        // A row without a server id gets no dialog, because there is nothing to cancel.
        if (id == null) return;
        var dlg = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Style = (Style)Application.Current.Resources["SleekDialog"],
            Title = "Cancel " + row.Title + " download?",
            Content = new TextBlock
            {
                Text = "This stops the download and aborts the job (not the same as Pause). Partly-downloaded files stay on disk, so starting again later resumes from where it left off.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = BodyFontSize
            },
            PrimaryButtonText = "Cancel download",
            CloseButtonText = "Keep downloading",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        Vm.CancelUpdate(id, a => DispatcherQueue.TryEnqueue(() => a()));
        // The downloads panel is rebuilt here, because this handler is started from that panel's
        // rows.
        RefreshDownloadsPanel();
        StatusText.Text = Vm.Status;
    }

    private async void OnEditAddresses(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedServer is not { } server) return;
        var lanBox = new TextBox { Header = "LAN" };
        lanBox.Text = server.LanAddress ?? "";
        lanBox.PlaceholderText = "192.168.x.x:port";

        string publicHost = "";
        string publicPort = "";
        if (!string.IsNullOrWhiteSpace(server.PublicAddress))
        {
            int colon = server.PublicAddress.IndexOf(':');
            publicHost = colon < 0 ? server.PublicAddress : server.PublicAddress.Substring(0, colon);
            publicPort = colon < 0 ? "" : server.PublicAddress.Substring(colon + 1);
        }

        var ipBox = new TextBox { Header = "Public IP", Text = publicHost };
        // Placeholders show the values the view model detected, so a blank box still shows what
        // was found.
        ipBox.PlaceholderText = Vm.PublicIp ?? "auto-detected";
        var portBox = new TextBox { Header = "Public Port", Text = publicPort };
        portBox.PlaceholderText = Vm.DetectedPublicPort(server.Id) ?? "auto-detected";
        var dnsBox = new TextBox { Header = "DNS" };
        dnsBox.Text = server.DnsAddress ?? "";
        dnsBox.PlaceholderText = "e.g. name.playit.gg:port";

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(lanBox);
        panel.Children.Add(ipBox);
        panel.Children.Add(portBox);
        panel.Children.Add(dnsBox);

        var dlg = new ContentDialog
        {
            Title = "Connection addresses — " + server.Name,
            Content = panel,
            PrimaryButtonText = "Save",
            SecondaryButtonText = "Reset to public",
            CloseButtonText = "Cancel",
            XamlRoot = Content.XamlRoot
        };
        var result = await dlg.ShowAsync();
        // One dispatcher callback is shared by both the Save and Reset branches.
        Action<Action> dispatch = a => DispatcherQueue.TryEnqueue(() => a());
        if (result == ContentDialogResult.Primary)
        {
            // Only the public IP and port are trimmed; the LAN and DNS text is passed exactly as
            // typed.
            string? ip = ipBox.Text?.Trim();
            string? port = portBox.Text?.Trim();
            Vm.SetAddressOverrides(server.Id, lanBox.Text, ip, port, dnsBox.Text, dispatch);
            // Here the status text is the return value of the config write, not Vm.Status.
            StatusText.Text = Vm.SetPublicAddressToConfig(server.Id, ip, port);
        }
        else if (result == ContentDialogResult.Secondary)
        {
            // Reset ignores whatever was typed into the four boxes.
            Vm.ResetPublicAddress(server.Id, dispatch);
            StatusText.Text = Vm.Status;
        }
    }

    private async void OnEnablePalworldRest(object sender, RoutedEventArgs e)
    {
        if (Vm.SelectedServer is not { } server) return;
        var pw = new PasswordBox { PlaceholderText = "Admin password" };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Sets an admin password and turns on Palworld's REST API so player counts can be polled. Restart the server afterward to apply.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(pw);
        // The primary button starts disabled, so an empty password cannot be submitted.
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Enable Player Counts — " + server.Name,
            Content = panel,
            PrimaryButtonText = "Enable",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = false
        };
        // The button is enabled again only while the password has a character that is not
        // whitespace.
        pw.PasswordChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(pw.Password);
        // The password is checked again after the dialog closes, so a blank value never reaches
        // EnablePalworldRest even if the button state got out of step.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(pw.Password))
        {
            Vm.EnablePalworldRest(server.Id, pw.Password);
            StatusText.Text = Vm.Status;
        }
    }
}
