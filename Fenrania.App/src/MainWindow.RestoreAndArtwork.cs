/*
 * Restores a chosen backup and sets a custom logo or hero image for a server, each handler
 * checking its preconditions, doing the user step (a confirmation dialog or a file picker),
 * handing the work to Vm and then copying Vm.Status into StatusText. The two artwork handlers
 * share _artworkPickerBusy, so only one picker flow runs at a time, and both show any exception as
 * status text.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Fenrania.App;

public sealed partial class MainWindow : Window
{
    private async void OnRestoreBackup(object sender, RoutedEventArgs e)
    {
        // Needs both a server chosen for restore and a selected label in the list; otherwise the
        // click does nothing.
        if (_restoreServerId is null || _restoreList?.SelectedItem is not string label) return;
        // The list holds only labels, so the backup is looked up again by Label; if no backup
        // matches, nothing happens.
        var backup = Vm.ListBackups(_restoreServerId).FirstOrDefault(b => b.Label == label);
        if (backup is null) return;

        // Cancel is the default button, so pressing Enter never overwrites the world.
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Restore this backup?",
            Content = "This overwrites the current world + config with the backup from " + label + ".",
            PrimaryButtonText = "Restore",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // The callback posts each action Vm passes it onto this window's dispatcher queue.
        Vm.RestoreBackup(_restoreServerId, backup.Label, action => DispatcherQueue.TryEnqueue(() => action()));
        StatusText.Text = Vm.Status;
    }

    private async void OnSetCustomLogo(object sender, RoutedEventArgs e)
    {
        // Returns early while another picker is open; the flag is reset in finally on every exit,
        // including a cancelled pick.
        if (_artworkPickerBusy || Vm.SelectedServer is not { } row) return;
        _artworkPickerBusy = true;
        try
        {
            var picker = new FileOpenPicker();
            foreach (var ext in new[] { ".png", ".jpg", ".jpeg" }) picker.FileTypeFilter.Add(ext);
            // A desktop WinUI picker must be tied to the owning window's handle before it is
            // shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;

            // The dispatcher is captured here, on the UI thread, before the await.
            var dispatcher = DispatcherQueue.GetForCurrentThread();
            await Vm.SetCustomLogo(row.Id, file.Path, action => dispatcher.TryEnqueue(() => action()));
            StatusText.Text = Vm.Status;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            _artworkPickerBusy = false;
        }
    }

    private async void OnSetCustomHero(object sender, RoutedEventArgs e)
    {
        if (_artworkPickerBusy || Vm.SelectedServer is not { } row) return;
        _artworkPickerBusy = true;
        try
        {
            var picker = new FileOpenPicker();
            foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".bmp", ".webp" }) picker.FileTypeFilter.Add(ext);
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;

            // The file is decoded into a BitmapImage so it can be positioned, and the stream is
            // disposed once decoding ends.
            var bitmap = new BitmapImage();
            using (var stream = await file.OpenReadAsync())
                await bitmap.SetSourceAsync(stream);

            // Don't commit yet — let the user reposition the image in the header
            // frame first.
            var encoded = await AdjustHeaderAsync(bitmap);
            // A null result means the adjustment was abandoned, so nothing is saved.
            if (encoded is not null)
            {
                await Vm.SetCustomHeroBytesAsync(row.Id, encoded);
                StatusText.Text = Vm.Status;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            _artworkPickerBusy = false;
        }
    }
}
