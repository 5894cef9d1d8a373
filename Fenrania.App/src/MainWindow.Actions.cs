/*
 * Handles the main window's server actions: the primary button, removing from the library,
 * renaming, repairing and restoring saved settings. Each handler reads the view model's selected
 * server, may ask for confirmation in a modal dialog, calls one view-model method with the server
 * id, and usually copies the view model's status into the status text. The primary button picks
 * one action from the server's state in a fixed order: paused, updating, not installed, running,
 * update available, then launch. Before a launch, the account gate decides whether other running
 * servers must stop first, and the handler waits up to twenty seconds for them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Fenrania.App.ViewModels;
using Fenrania.Core.Account;

namespace Fenrania.App;

public sealed partial class MainWindow
{
    // ---- Start / Stop with a polite owner-gate swap ---------------------------------

    private async void OnPrimaryAction(object sender, RoutedEventArgs e)
    {
        // The selection is read once into a local, so every later step, including those after
        // awaits, acts on this server even if the selection changes. A server that is already
        // stopping gets no action.
        var selected = Vm.SelectedServer;
        if (selected is null || selected.Stopping) return;

        // Any callback wrapped by marshal is queued onto this window's UI dispatcher instead of
        // running where it is invoked.
        Action<Action> marshal = a =>
            DispatcherQueue.TryEnqueue(new Microsoft.UI.Dispatching.DispatcherQueueHandler(() => a()));

        // Paused is checked before updating, so the same button resumes a paused update and pauses
        // an active one. Install is considered only when neither applies.
        if (selected.IsPaused)    { Vm.ResumeUpdate(selected.Id);  StatusText.Text = Vm.Status; return; }
        if (selected.IsUpdating)  { Vm.PauseUpdate(selected.Id);   StatusText.Text = Vm.Status; return; }
        if (!selected.IsInstalled) { Vm.InstallAttached(selected.Id, marshal); StatusText.Text = Vm.Status; return; }

        // Already running → "Stop" button: stop this one only.
        if (selected.IsRunning) { Vm.RequestStop(selected.Id, marshal); StatusText.Text = Vm.Status; return; }

        // Ready to update → "Update" button: update this one.
        if (selected.Badge == VersionBadge.UpdateAvailable)
        {
            // "You" is recorded as the actor, as it is for the launch below.
            Vm.UpdateAttached(selected.Id, marshal, "You");
            StatusText.Text = Vm.Status;
            return;
        }

        // Otherwise → "Launch" button. A launch stops every OTHER running server
        // first (free is single-server), confirmed up front.
        var running = Vm.Servers.Where(r => r.IsRunning).Select(r => r.Id).ToList();
        // running may include the selected server. Only the ConfirmSwap decision is handled here;
        // any other decision goes straight to the launch.
        var d = _account.Gate().EvaluateStart(running, selected.Id);
        // Confirm first, BEFORE touching anything — a cancel must leave the user's running
        // servers running.
        if (d is StartDecision.ConfirmSwap swap)
        {
            // An id with no matching server shows as the raw id. For example, ids "a" and "b",
            // where only "a" is named "Alpha", read "Alpha, b".
            var names = swap.RunningIds.Select(id => Vm.Servers.FirstOrDefault(r => r.Id == id)?.Name ?? id);
            var confirm = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Style = (Style)Application.Current.Resources["SleekDialog"],
                Title = "Free runs one server at a time",
                Content = new TextBlock
                {
                    Text = $"Starting {selected.Name} will stop {string.Join(", ", names)}. Continue?",
                    TextWrapping = TextWrapping.Wrap, FontSize = BodyFontSize
                },
                PrimaryButtonText = "Stop & start",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };
            // Cancel is the default button, so pressing Enter declines the swap.
            var confirmResult = await confirm.ShowAsync();
            // The sign-in prompt is offered whichever button was chosen, before the result is
            // checked.
            MaybePromptSignIn("gated");
            if (confirmResult != ContentDialogResult.Primary)
            {
                StatusText.Text = Vm.Status;
                return;
            }
            // Stops are only requested here. They finish asynchronously, which is why the loop
            // below polls.
            foreach (var id in swap.RunningIds) Vm.RequestStop(id, marshal);
            // Bound the stop-and-wait: if a server is STILL running after the deadline,
            // abort rather than launch into a half-release.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            // Polls every 250 ms against the view model's current list. A server missing from the
            // list counts as stopped. Awaiting keeps the UI thread free while the loop waits.
            while (DateTime.UtcNow < deadline &&
                   swap.RunningIds.Any(id => Vm.Servers.FirstOrDefault(r => r.Id == id)?.IsRunning == true))
                await Task.Delay(250);
            // The loop can end at the deadline with servers still running. The launch goes ahead
            // only when this list is empty.
            var stuck = swap.RunningIds.Where(id => Vm.Servers.FirstOrDefault(r => r.Id == id)?.IsRunning == true).ToList();
            if (stuck.Count > 0)
            {
                var stuckNames = stuck.Select(id => Vm.Servers.FirstOrDefault(r => r.Id == id)?.Name ?? id);
                StatusText.Text = $"Couldn't stop {string.Join(", ", stuckNames)} in time — try again.";
                return;
            }
        }

        // Reached directly or after a confirmed, completed swap. The "first-launch" prompt is
        // deferred until the view model invokes onLaunched.
        Vm.LaunchAttached(selected.Id, marshal, actor: "You", onLaunched: () => MaybePromptSignIn("first-launch"));
        StatusText.Text = Vm.Status;
    }

    // ---- Remove from library ------------------------------------------------------

    private async void OnRemoveFromLibrary(object sender, RoutedEventArgs e)
    {
        var selected = Vm.SelectedServer;
        if (selected is null) return;

        // installed is read once, so the dialog's buttons and the uninstall flag below use the
        // same value.
        var installed = selected.IsInstalled;
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Style = (Style)Application.Current.Resources["SleekDialog"],
            Content = new TextBlock
            {
                Text = installed
                    ? $"Remove {selected.Name} from your library?\n\nIt's still installed — you can delete its files too, or keep them on disk."
                    : $"Remove {selected.Name} from your library?",
                TextWrapping = TextWrapping.Wrap, FontSize = BodyFontSize
            },
            PrimaryButtonText = installed ? "Remove & uninstall" : "Remove",
            SecondaryButtonText = installed ? "Remove, keep files" : null,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        // None means Cancel or dismissal. Primary and Secondary both remove the server.
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.None) return;

        // Files are deleted only for an installed server whose Primary button was chosen. "Remove,
        // keep files" and the single "Remove" for an uninstalled server both pass false.
        Vm.RemoveFromLibrary(selected.Id, installed && result == ContentDialogResult.Primary);
        StatusText.Text = Vm.Status;
    }

    // ---- Rename -------------------------------------------------------------------

    private async void OnRenameInstance(object sender, RoutedEventArgs e)
    {
        var selected = Vm.SelectedServer;
        if (selected is null) return;

        // The box starts with the current name fully selected, so typing replaces it.
        var box = new TextBox();
        box.Text = selected.Name;
        box.PlaceholderText = "Server name";
        box.SelectAll();
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Style = (Style)Application.Current.Resources["SleekDialog"],
            Title = "Rename server",
            Content = box,
            PrimaryButtonText = "Rename",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        // The text goes to RenameInstance exactly as typed, even when blank.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            Vm.RenameInstance(selected.Id, box.Text);
            StatusText.Text = Vm.Status;
        }
    }

    /// <summary>
    /// Renames through RenameServer and ignores blank or whitespace input. It does not update the
    /// status text.
    /// </summary>
    private async void OnRenameServer(object sender, RoutedEventArgs e)
    {
        var selected = Vm.SelectedServer;
        if (selected is null) return;

        var box = new TextBox { Text = selected.Name, PlaceholderText = "Server name" };
        // Puts the caret after the current name. A null name gives position 0.
        box.SelectionStart = selected.Name?.Length ?? 0;
        var dialog = new ContentDialog
        {
            Title = "Rename server",
            Content = box,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(box.Text))
            Vm.RenameServer(selected.Id, box.Text);
    }

    // ---- Repair -------------------------------------------------------------------

    private async void OnRepair(object sender, RoutedEventArgs e)
    {
        var selected = Vm.SelectedServer;
        if (selected is null) return;

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Style = (Style)Application.Current.Resources["SleekDialog"],
            Title = $"Repair {selected.Name}?",
            Content = new TextBlock
            {
                Text = "This verifies the game's files and re-downloads only what's missing or corrupt. Your saves and config are kept. Use it if the server won't launch or an update got stuck. For a clean slate, Uninstall (or Wipe Server for saves).",
                TextWrapping = TextWrapping.Wrap, FontSize = BodyFontSize
            },
            PrimaryButtonText = "Repair",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        // Only an explicit Repair choice continues.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        // The dispatcher is taken from the thread running the handler after the await, and the
        // callback queues work onto it.
        Vm.Repair(selected.Id, a => dispatcher.TryEnqueue(() => a()));
        StatusText.Text = Vm.Status;
    }

    // ---- Restore original settings -------------------------------------------------

    private async void OnRestoreDefaults(object sender, RoutedEventArgs e)
    {
        // Needs both a loaded config file and a selected server. The pattern binds the selection
        // for use after the dialog.
        if (_configFile is null || Vm.SelectedServer is not { } selected) return;

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Restore original settings?",
            Content = "This overwrites the current settings with the copy saved the first time you opened them. Any changes since then are lost.",
            PrimaryButtonText = "Restore",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // The settings view is repopulated only when RestoreDefaults returns true. The status text
        // is refreshed either way.
        if (Vm.RestoreDefaults(_configFile))
            PopulateConfig(selected.Id, selected.Name);
        StatusText.Text = Vm.Status;
    }
}
