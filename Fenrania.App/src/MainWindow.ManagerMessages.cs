/*
 * Handles requests posted by the mods manager web page running in WebView2, and also opens the
 * account and port-help dialogs. OnManagerMessage parses each JSON message into an action.
 * "update" is handed off right away. Every other action runs behind the shared _modOpBusy flag:
 * changes are refused while the server is running, the installer and manifest do the work,
 * PopulateManagerAsync redraws the page, and StatusText reports the outcome. Each dialog has its
 * own open flag, so a second request while it is showing is ignored. OnManagerMessage and
 * ShowPortHelpDialog catch exceptions themselves, because async void callers cannot observe them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Fenrania.App.ViewModels;
using Fenrania.Core.Mods;
using Fenrania.App.Views;
using WinRT.Interop;
using Windows.Graphics;
using Path = System.IO.Path;

namespace Fenrania.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Async void WebView2 handler whose sender is ignored. Nothing awaits it, so the outer catch
    /// at the end is the only place its errors surface, as the message text in StatusText.
    /// </summary>
    private async void OnManagerMessage(CoreWebView2 _, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // The server is captured once, so every later step uses this server even if the
            // selection changes during an await.
            var server = Vm.SelectedServer;
            if (server == null) return;
            var json = e.TryGetWebMessageAsString();
            if (string.IsNullOrWhiteSpace(json)) return;
            // Malformed JSON makes Deserialize throw, and that lands in the outer catch as a
            // status message.
            var msg = JsonSerializer.Deserialize<ModsMessage>(json, Fenrania.Core.Json.JsonDefaults.Options);
            if (msg == null || string.IsNullOrWhiteSpace(msg.Action)) return;
            // "update" is handled before the busy gate and the running-server check, so another
            // mod operation in flight does not block it.
            if (msg.Action == "update")
            {
                if (string.IsNullOrWhiteSpace(msg.FullName)) return;
                await OnManagerUpdateRequestedAsync(server.Id, msg.FullName);
                return;
            }
            // A message that arrives while another operation is in flight is dropped, not queued.
            if (_modOpBusy) return;
            _modOpBusy = true;
            try
            {
                // "changeFolder" is not in this list, so the mods folder setting can be changed
                // while the server runs.
                if ((msg.Action == "installLoader" || msg.Action == "toggle" || msg.Action == "uninstall"
                     || msg.Action == "pickFile" || msg.Action == "install") && server.IsRunning)
                {
                    StatusText.Text = "Stop the server before changing its mods.";
                    return;
                }
                // Both values are computed for every gated action, including actions that never
                // use them.
                var modsDir = EffectiveModsDir(server);
                var target = ModTargets.For(server.AppId, server.Entry.InstallPath);
                // If "installLoader" arrives for a target whose loader is not BepInEx, no branch
                // below matches and the handler only clears the busy flag.
                if (msg.Action == "installLoader" && target.Loader == ModLoaderKind.BepInEx)
                {
                    var game = ModCatalog.For(server.AppId);
                    if (game == null) return;
                    var index = await _thunderSource.GetIndexAsync(game.Community);
                    var pinned = game.BepInExPackFullName;
                    // An exact match on the game's pinned full name wins. Otherwise the
                    // highest-scoring listing whose ItemId contains "BepInExPack"
                    // (case-insensitive) is used. For example, with no pin and two packs scored 10
                    // and 40, the one scored 40 is chosen. A pin that is missing from the index
                    // also falls back to this search.
                    var listing = (pinned != null ? index.FirstOrDefault(l => l.ItemId == pinned) : null)
                        ?? index.Where(m => m.ItemId.Contains("BepInExPack", StringComparison.OrdinalIgnoreCase)).OrderByDescending(m => m.Score).FirstOrDefault();
                    if (listing == null) { StatusText.Text = "BepInEx package not found for this game"; return; }
                    var path = await _thunderSource.DownloadZipAsync(listing.DownloadUrl);
                    if (path == null) { StatusText.Text = "Download failed"; return; }
                    // The finally deletes the downloaded zip whether the install succeeds or
                    // throws. Errors from the delete are swallowed so they cannot replace the
                    // install's own result.
                    try
                    {
                        _modInstaller.InstallLoaderPack(server.Entry.InstallPath, path);
                        await PopulateManagerAsync();
                        StatusText.Text = "Mods updated — restart the server to apply.";
                    }
                    finally { try { File.Delete(path); } catch { } }
                    return;
                }
                if (msg.Action == "toggle")
                {
                    if (string.IsNullOrWhiteSpace(msg.FullName)) return;
                    // A mod that is missing from the manifest counts as disabled, the same as
                    // Enabled false, so toggling it enables it.
                    var cur = _modManifest.Read(server.Id).FirstOrDefault(m => m.FullName == msg.FullName)?.Enabled == true;
                    _modInstaller.SetEnabled(modsDir, msg.FullName, !cur, _modManifest, server.Id);
                    await PopulateManagerAsync();
                    StatusText.Text = "Mods updated — restart the server to apply.";
                }
                else if (msg.Action == "uninstall")
                {
                    if (string.IsNullOrWhiteSpace(msg.FullName)) return;
                    _modInstaller.Uninstall(modsDir, msg.FullName, _modManifest, server.Id);
                    await PopulateManagerAsync();
                    StatusText.Text = "Mods updated — restart the server to apply.";
                }
                else if (msg.Action == "install")
                {
                    if (string.IsNullOrWhiteSpace(msg.FullName)) return;
                    // If any of the three values is null, there is no staged download to install
                    // from, and the user is told to download first.
                    var (game, listing, zipPath, kind) = ResolveManagerTarget(server, msg.FullName);
                    if (game == null || listing == null || zipPath == null)
                    {
                        StatusText.Text = "Download the mod first.";
                        return;
                    }
                    // Install errors are caught here so they get the "Install failed" prefix.
                    // Errors from the earlier steps go to the outer catch.
                    try
                    {
                        await InstallStagedModAsync(server, game, listing, zipPath, kind);
                        await PopulateManagerAsync();
                        StatusText.Text = "Mods updated — restart the server to apply.";
                    }
                    catch (Exception ex)
                    {
                        StatusText.Text = $"Install failed: {ex.Message}";
                    }
                }
                else if (msg.Action == "pickFile")
                {
                    var kind = msg.Kind;
                    // When the page does not say which kind, the user is asked. Cancel or
                    // dismissing the dialog sets kind to null, which matches neither branch, so
                    // nothing is installed.
                    if (string.IsNullOrWhiteSpace(kind))
                    {
                        var choiceDialog = new ContentDialog
                        {
                            Title = "Install from file",
                            Content = "Install a mod from a .zip archive, or an already-extracted folder?",
                            PrimaryButtonText = "Zip file…",
                            SecondaryButtonText = "Folder…",
                            CloseButtonText = "Cancel",
                            XamlRoot = Content.XamlRoot,
                        };
                        var r = await choiceDialog.ShowAsync();
                        kind = r == ContentDialogResult.Primary ? "zip" : r == ContentDialogResult.Secondary ? "folder" : null;
                    }
                    if (string.Equals(kind, "zip", StringComparison.OrdinalIgnoreCase))
                    {
                        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".zip" } };
                        // A desktop WinUI app has to associate each picker with the window handle
                        // before showing it.
                        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                        var pickedFile = await picker.PickSingleFileAsync();
                        if (pickedFile == null) return;
                        // The mod name is the file name without its extension, so "MyMod.zip"
                        // becomes "MyMod". It is passed both as the name and as the display name.
                        var modName = Path.GetFileNameWithoutExtension(pickedFile.Path);
                        // The with expression copies the resolved context and replaces
                        // GenericModsDir with the effective mods folder, so any per-server folder
                        // override is respected.
                        var ctx = ModTargets.ResolveInstallContext(server.AppId, server.Entry.InstallPath, server.Entry.ServerExe) with { GenericModsDir = modsDir };
                        _modInstaller.InstallFromZip(ctx, modName, "", pickedFile.Path, _modManifest, server.Id, "file", modName, ModSourceKind.FileZip, "", "", "", "", 0, 0);
                        await PopulateManagerAsync();
                        StatusText.Text = "Mods updated — restart the server to apply.";
                    }
                    else if (string.Equals(kind, "folder", StringComparison.OrdinalIgnoreCase))
                    {
                        var picker = new Windows.Storage.Pickers.FolderPicker { FileTypeFilter = { "*" } };
                        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                        var pickedFolder = await picker.PickSingleFolderAsync();
                        if (pickedFolder == null) return;
                        // The picked folder's own name becomes the mod's name and display name.
                        _modInstaller.InstallFromFolder(modsDir, pickedFolder.Name, pickedFolder.Path, _modManifest, server.Id, "file", pickedFolder.Name, ModSourceKind.FileZip, "", "", "", "", 0, 0);
                        await PopulateManagerAsync();
                        StatusText.Text = "Mods updated — restart the server to apply.";
                    }
                }
                else if (msg.Action == "changeFolder")
                {
                    var picker = new Windows.Storage.Pickers.FolderPicker { FileTypeFilter = { "*" } };
                    InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                    var picked = await picker.PickSingleFolderAsync();
                    if (picked == null) return;
                    // A folder equal to the install path is accepted. Anything outside it is
                    // rejected before the manifest is touched.
                    if (!ModPathSafety.IsPathInsideOrEqual(server.Entry.InstallPath, picked.Path))
                    {
                        StatusText.Text = "Mods folder must be inside the game's install folder.";
                        return;
                    }
                    _modManifest.SetModsDir(server.Id, picked.Path);
                    await PopulateManagerAsync();
                    StatusText.Text = "Mods folder updated.";
                }
            }
            finally
            {
                // This runs on every exit, including early returns and exceptions. If it were
                // skipped, every later gated message would be dropped.
                _modOpBusy = false;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Account dialog. Gated by <see cref="_accountDialogOpen"/> so it can't be stacked.
    /// </summary>
    private async void ShowAccountDialog()
    {
        // The flag is set before the await and cleared only after the dialog closes, so repeated
        // clicks cannot open a second dialog on top of it.
        if (_accountDialogOpen) return;
        _accountDialogOpen = true;
        try
        {
            // SignOutAsync is passed in, so the view can trigger sign-out on the window.
            var view = new AccountView(_account, SignOutAsync) { XamlRoot = Content.XamlRoot };
            await view.ShowAsync();
        }
        finally { _accountDialogOpen = false; }
    }

    /// <summary>
    /// The port-forwarding help sheet. It can only be joined over the internet if each of
    /// the server's ports is forwarded to this PC — a different number per game, shown
    /// here rather than hard-coded everywhere.
    /// </summary>
    private async void ShowPortHelpDialog()
    {
        // The open flag is set only after a server is found, so returning early for a missing
        // server never leaves the flag stuck on.
        if (_portHelpDialogOpen) return;
        var server = Vm.SelectedServer;
        if (server == null) return;
        _portHelpDialogOpen = true;
        try
        {
            try
            {
                // Each value has a readable fallback. An empty ports label reads "the server's
                // ports", and when neither the UPnP local IP nor the LAN address is available the
                // text reads "your PC's local IP".
                var ports = string.IsNullOrEmpty(server.ForwardPortsLabel) ? "the server's ports" : server.ForwardPortsLabel;
                var localIp = Fenrania.Core.Net.Upnp.LocalIp() ?? server.LanAddress ?? "your PC's local IP";
                var publicAddress = string.IsNullOrWhiteSpace(server.PublicAddress) ? "(check whatismyip.com)" : server.PublicAddress;
                var text = $"For players to join {server.Name} over the internet, these ports must be reachable from "
                    + $"outside your network:\n\n    {ports}\n\n"
                    + "1.  Easiest: click “Open via UPnP”. If your router has UPnP enabled, Fenrania opens and verifies the ports for you and the notice turns green.\n\n"
                    + "2.  Manually: open your router's admin page (usually http://192.168.1.1 or http://192.168.0.1), find “Port Forwarding”, and forward each port (protocol UDP) to this PC at "
                    + localIp
                    + ".\n\n3.  Also allow them in Windows Firewall (Options → “Allow connections”).\n\nYour public address: "
                    + publicAddress
                    + "\n\nOn LAN, players can always join right away — forwarding is only for internet play.";
                var dialog = new ContentDialog
                {
                    XamlRoot = Content.XamlRoot,
                    Style = (Style)Application.Current.Resources["SleekDialog"],
                    Title = "Port forwarding",
                    Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                    CloseButtonText = "Got it",
                };
                // Anything thrown while building or showing the dialog is swallowed by the inner
                // catch. The outer finally still clears the open flag.
                await dialog.ShowAsync();
            }
            catch { }
        }
        finally { _portHelpDialogOpen = false; }
    }
}
