using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Fenrania.App.ViewModels;
using Fenrania.Core.Json;
using Fenrania.Core.Mods;
using Fenrania.Core.Models;

namespace Fenrania.App;

/// <summary>
/// The web panes (Home, the mods store and the selected server's mods manager), the staging of
/// downloaded mods, the add-game and pick-instance dialogs, and the header-image bake.
/// </summary>
public sealed partial class MainWindow
{
    // The panes' pages ship in the Web folder beside the exe; common.js documents the messages.
    private const string WebHost = "fenrania.example";
    private ModQuery _storeQuery;
    private IReadOnlyList<ModListing> _storePage = Array.Empty<ModListing>();
    // Downloaded mods waiting for the user to install them, by server id then listing id.
    private readonly Dictionary<string, Dictionary<string, (ModDownloadRequest Request, string Zip)>> _staged = new();
    private readonly Dictionary<string, string?> _modLatest = new();

    /// <summary>Shows <paramref name="page"/> in the pane (navigating only when it isn't shown yet) and posts it the view.</summary>
    private static async Task PostViewAsync(WebView2 web, string page, object view)
    {
        var core = web.CoreWebView2;
        var url = $"https://{WebHost}/{page}";
        if (web.Source?.AbsoluteUri != url)
        {
            if (web.Source?.Host != WebHost)
                core.SetVirtualHostNameToFolderMapping(WebHost, Path.Combine(AppContext.BaseDirectory, "Web"), CoreWebView2HostResourceAccessKind.Allow);
            var loaded = new TaskCompletionSource();
            void Done(CoreWebView2 s, CoreWebView2NavigationCompletedEventArgs e) { core.NavigationCompleted -= Done; loaded.TrySetResult(); }
            core.NavigationCompleted += Done;
            core.Navigate(url);
            await loaded.Task;
        }
        core.PostWebMessageAsJson(JsonSerializer.Serialize(view, JsonDefaults.Options));
    }

    // ---- Home ----------------------------------------------------------------------

    private void OnHomeLoaded(object sender, RoutedEventArgs e) => _ = RenderHomeAsync();

    private async Task RenderHomeAsync()
    {
        if (_homeRendered || _homeRendering) return;
        _homeRendering = true;
        try
        {
            await EnsureHomeWebAsync();
            await PostViewAsync(HomeWeb, "home.html", new { View = "home", Summary = Vm.HomeSummary() });
            // News comes second so the page shows the summary at once.
            var news = await Vm.FetchNewsAsync();
            var gaming = await Vm.FetchGamingNewsAsync();
            await PostViewAsync(HomeWeb, "home.html", new { View = "home", Summary = Vm.HomeSummary(), News = news, Gaming = gaming });
            _homeRendered = true;
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { _homeRendering = false; }
    }

    // ---- Mods store ----------------------------------------------------------------

    /// <summary>The game list (null) or one game's mods, from its first page.</summary>
    private async Task PopulateStoreAsync(string? community)
    {
        _storeGlobalShellUp = false;
        _storeGameKey = community;
        if (community is null)
        {
            ++_storeNav;
            await EnsureStoreWebAsync();
            await PostViewAsync(StoreWeb, "store.html", new
            {
                View = "games",
                Games = ModCatalog.Games.Select(g => new { g.Community, g.Name, AppId = g.ServerAppId, Added = Vm.IsAppRegistered(g.ServerAppId) }),
            });
            return;
        }
        _storeQuery = new ModQuery();
        await RenderCurrentStorePageAsync();
    }

    private static IModSearchSource SourceFor(ModGame game, ThunderstoreModSource thunderstore) => game.Source switch
    {
        ModSourceKind.Modrinth => new ModrinthSource(),
        ModSourceKind.Modio => new ModioSource(),
        ModSourceKind.NexusMods => new NexusSource(),
        _ => thunderstore,
    };

    // Thunderstore and Modrinth know a game by its community; mod.io and Nexus by their own reference.
    private static string GameRef(ModGame game) => string.IsNullOrEmpty(game.SourceRef) ? game.Community : game.SourceRef;

    private async Task RenderCurrentStorePageAsync()
    {
        var game = ModCatalog.Games.FirstOrDefault(g => g.Community == _storeGameKey);
        if (game is null) { await PopulateStoreAsync(null); return; }
        // A newer request supersedes this one while it waits on the network.
        var nav = ++_storeNav;
        var page = await SourceFor(game, _thunderSource).SearchAsync(GameRef(game), _storeQuery);
        if (nav != _storeNav) return;
        _storePage = page.Items;
        await EnsureStoreWebAsync();
        await PostViewAsync(StoreWeb, "store.html", new
        {
            View = "mods", game.Community, Game = game.Name, _storeQuery.Text, Sort = _storeQuery.Sort.ToString(), _storeQuery.Category,
            Categories = page.Items.SelectMany(m => m.CategoryTags).Append(_storeQuery.Category).OfType<string>().Distinct().OrderBy(c => c).ToList(),
            _storeQuery.Page, PageCount = page.PageSize == 0 ? 0 : (page.Total + page.PageSize - 1) / page.PageSize, Mods = page.Items,
        });
    }

    /// <summary>Searches every store game at once; a source that fails just adds nothing.</summary>
    private async Task PopulateGlobalSearchAsync(string text, ModSortKey sort, string? category)
    {
        var nav = ++_storeNav;
        _storeGlobalQuery = text;
        var query = new ModQuery(text, sort, category);
        var pages = await Task.WhenAll(ModCatalog.Games.Select(async g =>
        {
            IReadOnlyList<ModListing> items;
            try { items = (await SourceFor(g, _thunderSource).SearchAsync(GameRef(g), query)).Items; }
            catch { items = Array.Empty<ModListing>(); }
            return (Game: g, Items: items);
        }));
        if (nav != _storeNav) return;
        _storeGlobalMods = pages.SelectMany(p => p.Items.Select(l => (p.Game.Community, l))).ToList();
        _storeGlobalShellUp = true;
        await PostViewAsync(StoreWeb, "store.html", new
        {
            View = "global", Text = text,
            Mods = pages.SelectMany(p => p.Items.Select(l => new { l.ItemId, l.Name, l.Author, l.Summary, l.PreviewUrl, l.Version, l.Downloads, p.Game.Community, Game = p.Game.Name })),
        });
    }

    private static ModSortKey ParseSort(string? sort) => Enum.TryParse<ModSortKey>(sort, true, out var key) ? key : ModSortKey.Popularity;

    /// <summary>The game and listing a store download names, from the global results or the page on screen.</summary>
    private (ModGame? Game, string? Community, ModListing? Listing) ResolveStoreTarget(ModsMessage msg)
    {
        var community = msg.Community ?? _storeGameKey;
        var game = ModCatalog.Games.FirstOrDefault(g => g.Community == community);
        var listing = (_storeGlobalShellUp ? _storeGlobalMods?.Where(m => m.Community == community).Select(m => m.Listing) : _storePage)
            ?.FirstOrDefault(l => l.ItemId == msg.FullName);
        return (game, community, listing);
    }

    private async Task<ServerRowViewModel?> PickInstanceAsync(ModGame game, IReadOnlyList<ServerRowViewModel> candidates)
    {
        if (_instancePickOpen) return null;
        _instancePickOpen = true;
        try
        {
            var list = new ListView { ItemsSource = candidates.Select(r => r.Name).ToList(), SelectedIndex = 0 };
            var dlg = new ContentDialog { XamlRoot = Content.XamlRoot, Style = (Style)Application.Current.Resources["SleekDialog"], Title = $"Which {game.Name} server gets this mod?", Content = list, PrimaryButtonText = "Download", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
            return await dlg.ShowAsync() == ContentDialogResult.Primary && list.SelectedIndex >= 0 ? candidates[list.SelectedIndex] : null;
        }
        finally { _instancePickOpen = false; }
    }

    // ---- Staged downloads (IModStager) ---------------------------------------------

    /// <summary>Called by the download queue off the UI thread once a mod's zip is on disk.</summary>
    public void Stage(ModDownloadRequest request, string zipPath) => DispatcherQueue.TryEnqueue(() =>
    {
        if (!_staged.TryGetValue(request.ServerId, out var forServer)) _staged[request.ServerId] = forServer = new();
        forServer[request.Listing.ItemId] = (request, zipPath);
        StatusText.Text = $"Downloaded {request.Listing.Name} — install it from {request.ServerName}'s Mods tab.";
        RefreshDownloadsPanel();
        if (Vm.SelectedServer?.Id == request.ServerId && ModsPanel.Visibility == Visibility.Visible) _ = PopulateManagerAsync();
    });

    private (ModGame? Game, ModListing? Listing, string? ZipPath, ModSourceKind Kind) ResolveManagerTarget(ServerRowViewModel server, string fullName) =>
        _staged.TryGetValue(server.Id, out var forServer) && forServer.TryGetValue(fullName, out var staged)
            ? (staged.Request.Game, staged.Request.Listing, staged.Zip, staged.Request.Listing.Source)
            : (null, null, null, ModSourceKind.FileZip);

    /// <summary>Installs (or replaces) a staged mod in the server's mods folder and drops the staged zip.</summary>
    private async Task InstallStagedModAsync(ServerRowViewModel server, ModGame game, ModListing listing, string zipPath, ModSourceKind kind)
    {
        var ctx = ModTargets.ResolveInstallContext(server.AppId, server.Entry.InstallPath, server.Entry.ServerExe) with { GenericModsDir = EffectiveModsDir(server) };
        await Task.Run(() => _modInstaller.ReplaceInstallFromZip(ctx, listing.ItemId, listing.Version, zipPath, _modManifest, server.Id,
            kind.ToString().ToLowerInvariant(), listing.Name, kind, listing.DownloadUrl, listing.PreviewUrl, listing.Summary, listing.Author, listing.Downloads, listing.Score));
        _staged[server.Id].Remove(listing.ItemId);
        _modLatest.Remove(server.Id + "/" + listing.ItemId);
        try { File.Delete(zipPath); } catch { }
    }

    // ---- Mods manager --------------------------------------------------------------

    /// <summary>The folder the user chose for this server's mods, else the game's usual one.</summary>
    private string EffectiveModsDir(ServerRowViewModel server) =>
        _modManifest.ReadModsDir(server.Id) ?? ModTargets.For(server.AppId, server.Entry.InstallPath).ModsDir;

    private async Task PopulateManagerAsync()
    {
        // Drawn from tab switches and timers that don't wait on it, so a failure shows here.
        try
        {
            if (Vm.SelectedServer is not { } server) return;
            await EnsureModsWebAsync();
            var target = ModTargets.For(server.AppId, server.Entry.InstallPath);
            var game = ModCatalog.For(server.AppId);
            var installed = _modManifest.Read(server.Id);
            string Key(InstalledMod m) => server.Id + "/" + m.FullName;
            await PostViewAsync(ModsWeb, "mods.html", new
            {
                View = "manager", Server = server.Name, Running = server.IsRunning, ModsDir = EffectiveModsDir(server),
                Loader = target.Loader == ModLoaderKind.None ? null : target.Loader.ToString(),
                LoaderInstalled = _modInstaller.IsLoaderInstalled(server.Entry.InstallPath, target.Loader),
                Mods = installed.Select(m => new
                {
                    m.FullName, m.Name, m.Version, m.Enabled, m.Author, m.Description, m.IconUrl, m.Downloads,
                    UpdateAvailable = _modLatest.TryGetValue(Key(m), out var latest) && ModVersion.IsNewer(m.Version, latest),
                }),
                Staged = _staged.TryGetValue(server.Id, out var staged) ? staged.Values.Select(s => s.Request.Listing).ToList() : new List<ModListing>(),
            });
            // Latest versions are looked up once per mod, then the page is drawn again if any is newer.
            var toCheck = installed.Where(m => !_modLatest.ContainsKey(Key(m))).ToList();
            if (toCheck.Count == 0) return;
            var checker = new ModUpdateChecker();
            var found = await Task.WhenAll(toCheck.Select(m => checker.GetLatestVersionAsync(m, game)));
            for (int i = 0; i < toCheck.Count; i++) _modLatest[Key(toCheck[i])] = found[i];
            if (found.Where((v, i) => ModVersion.IsNewer(toCheck[i].Version, v)).Any() && Vm.SelectedServer == server) await PopulateManagerAsync();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    /// <summary>Downloads the mod's current listing through the queue and installs it over the old one.</summary>
    private async Task OnManagerUpdateRequestedAsync(string serverId, string fullName)
    {
        var server = Vm.Servers.FirstOrDefault(r => r.Id == serverId);
        var mod = _modManifest.Read(serverId).FirstOrDefault(m => m.FullName == fullName);
        var game = server is null ? null : ModCatalog.For(server.AppId);
        if (server is null || mod is null || game is null) return;
        if (server.IsRunning) { StatusText.Text = "Stop the server before changing its mods."; return; }
        try
        {
            var page = await SourceFor(game, _thunderSource).SearchAsync(GameRef(game), new ModQuery(string.IsNullOrEmpty(mod.Name) ? fullName : mod.Name));
            var listing = page.Items.FirstOrDefault(l => l.ItemId == fullName);
            if (listing is null) { StatusText.Text = $"Couldn't find {fullName} at its source."; return; }
            StatusText.Text = $"Downloading {listing.Name} {listing.Version}…";
            await _downloadQueue.Enqueue(new ModDownloadRequest(server.Id, server.Name, game, listing));
            // Stage posts to the UI thread; this runs after it.
            await Task.Yield();
            var (_, staged, zip, kind) = ResolveManagerTarget(server, listing.ItemId);
            if (staged is null || zip is null) return;
            await InstallStagedModAsync(server, game, staged, zip, kind);
            await PopulateManagerAsync();
            StatusText.Text = "Mods updated — restart the server to apply.";
        }
        catch (Exception ex) { StatusText.Text = $"Update failed: {ex.Message}"; }
    }

    // ---- Add game ------------------------------------------------------------------

    /// <summary>
    /// Picks a game from the catalog (or a Steam search when the catalog has none by that name) and
    /// installs it, or adds a server folder the user already has.
    /// </summary>
    private async Task OpenAddGameDialogAsync(string? gameName)
    {
        if (_addDialog is not null) return;
        _ = Vm.RefreshSteamIndexAsync();
        var search = new TextBox { PlaceholderText = "Search games", Text = gameName ?? "" };
        var results = new ListView { MaxHeight = 320, SelectionMode = ListViewSelectionMode.Single };
        var catalog = Vm.CatalogGames();
        void Find()
        {
            var q = search.Text.Trim();
            var games = catalog.Where(p => q.Length == 0 || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Name).ToList();
            if (games.Count == 0 && q.Length >= 2) games.AddRange(Vm.SearchSteam(q).Select(a => new GameProfile { AppId = a.AppId, Name = a.Name }));
            results.ItemsSource = games.Select(g => new ListViewItem { Content = g.Name, Tag = g }).ToList();
            results.SelectedIndex = games.Count > 0 ? 0 : -1;
        }
        search.TextChanged += (_, _) => Find();
        Find();
        var panel = new StackPanel { Spacing = 8, Width = 420 };
        panel.Children.Add(search);
        panel.Children.Add(results);
        _addDialog = new ContentDialog { XamlRoot = Content.XamlRoot, Style = (Style)Application.Current.Resources["SleekDialog"], Title = "Add a game", Content = panel, PrimaryButtonText = "Install", SecondaryButtonText = "I already have it…", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        ContentDialogResult result;
        try { result = await _addDialog.ShowAsync(); }
        finally { _addDialog = null; }
        if (result == ContentDialogResult.Secondary) { await AddExistingFolderAsync(); return; }
        if (result != ContentDialogResult.Primary || (results.SelectedItem as ListViewItem)?.Tag is not GameProfile game) return;
        if (game.Acquire == "download") Vm.InstallByDownload(game, Post);
        else if (game.Acquire == "manual") await AddExistingFolderAsync();
        else Vm.InstallByAppIdAttached(game.AppId, game.Name, Post);
        StatusText.Text = Vm.Status;
    }

    private async Task AddExistingFolderAsync()
    {
        var picker = new Windows.Storage.Pickers.FolderPicker { FileTypeFilter = { "*" } };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var folder = await picker.PickSingleFolderAsync();
        if (folder is null) return;
        Vm.AddByFolder(folder.Path, Post);
        StatusText.Text = Vm.Status;
    }

    /// <summary>A failed new install offers to add the server folder the user may already have.</summary>
    private async void ShowInstallFailed((string Name, string Message) failure)
    {
        if (_installFailedDialogOpen) return;
        _installFailedDialogOpen = true;
        try
        {
            var dlg = new ContentDialog { XamlRoot = Content.XamlRoot, Style = (Style)Application.Current.Resources["SleekDialog"], Title = $"Couldn't install {failure.Name}", Content = new TextBlock { Text = failure.Message, TextWrapping = TextWrapping.Wrap, FontSize = BodyFontSize }, PrimaryButtonText = "I already have it…", CloseButtonText = "OK" };
            if (await dlg.ShowAsync() == ContentDialogResult.Primary) await AddExistingFolderAsync();
        }
        finally { _installFailedDialogOpen = false; }
    }

    // ---- Header image --------------------------------------------------------------

    /// <summary>
    /// Renders the header frame as the user left it (the image under <paramref name="transform"/>,
    /// clipped to the frame) at up to the source's resolution, as PNG bytes.
    /// </summary>
    private async Task<byte[]?> RenderHeaderFrameAsync(BitmapImage source, double frameW, double frameH, CompositeTransform transform)
    {
        var frame = VisualTreeHelper.GetOpenPopupsForXamlRoot(Content.XamlRoot)
            .Select(p => FindByTransform(p.Child, transform)).FirstOrDefault(f => f is not null);
        if (frame is null) return null;
        var scale = Math.Clamp(source.PixelWidth / frameW, 1, 2560 / frameW);
        var rtb = new RenderTargetBitmap();
        await rtb.RenderAsync(frame, (int)(frameW * scale), (int)(frameH * scale));
        var pixels = await rtb.GetPixelsAsync();
        using var png = new MemoryStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, png.AsRandomAccessStream());
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)rtb.PixelWidth, (uint)rtb.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();
        return png.ToArray();
    }

    /// <summary>The frame is the parent of the image that carries the adjust dialog's transform.</summary>
    private static UIElement? FindByTransform(DependencyObject? root, Transform transform)
    {
        if (root is null) return null;
        if (root is UIElement { RenderTransform: var t } && t == transform) return VisualTreeHelper.GetParent(root) as UIElement;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindByTransform(VisualTreeHelper.GetChild(root, i), transform) is { } found) return found;
        return null;
    }
}
