/*
 * Handles JSON messages from the WebView2 mods store page by acting on each message's Action
 * string. Navigation actions repopulate the store, while search, sort, category and page update
 * _storeQuery and render again. A download queues a request for a server of the mod's game. Query
 * actions for a Community other than _storeGameKey are ignored, unknown actions do nothing and
 * exceptions appear in StatusText.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Fenrania.App.ViewModels;
using Fenrania.Core.Json;
using Fenrania.Core.Mods;

namespace Fenrania.App;

public sealed partial class MainWindow
{
    private async void OnStoreMessage(CoreWebView2 _, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var json = e.TryGetWebMessageAsString();
            // Blank messages, and messages without an Action, are dropped without any status.
            if (string.IsNullOrWhiteSpace(json)) return;
            var msg = JsonSerializer.Deserialize<ModsMessage>(json, JsonDefaults.Options);
            if (msg is null || string.IsNullOrWhiteSpace(msg.Action)) return;

            switch (msg.Action)
            {
                case "back":
                    await PopulateStoreAsync(null);
                    break;

                case "selectGame":
                    await PopulateStoreAsync(msg.Community);
                    break;

                case "globalSearch":
                {
                    var text = (msg.Text ?? "").Trim();
                    // An empty global search only returns to the store's start when the global
                    // shell is showing; otherwise it is ignored.
                    if (string.IsNullOrEmpty(text))
                    {
                        if (_storeGlobalShellUp) await PopulateStoreAsync(null);
                        break;
                    }
                    var sort = ParseSort(msg.Sort);
                    var category = string.IsNullOrEmpty(msg.Category) ? null : msg.Category;
                    await PopulateGlobalSearchAsync(text, sort, category);
                    break;
                }

                case "search":
                    // When no game key is set yet, the search adopts the message's community, so
                    // it passes the match check below.
                    if (_storeGameKey is null && !string.IsNullOrEmpty(msg.Community))
                        _storeGameKey = msg.Community;
                    if (msg.Community != _storeGameKey) return;
                    // Changing text, sort or category resets to page 0, since the old page number
                    // may lie past the end of the new results.
                    _storeQuery = _storeQuery with { Text = msg.Text, Page = 0 };
                    await RenderCurrentStorePageAsync();
                    break;

                case "sort":
                    if (msg.Community != _storeGameKey) return;
                    _storeQuery = _storeQuery with { Sort = ParseSort(msg.Sort), Page = 0 };
                    await RenderCurrentStorePageAsync();
                    break;

                case "category":
                    if (msg.Community != _storeGameKey) return;
                    _storeQuery = _storeQuery with { Category = string.IsNullOrEmpty(msg.Category) ? null : msg.Category, Page = 0 };
                    await RenderCurrentStorePageAsync();
                    break;

                case "page":
                    if (msg.Community != _storeGameKey) return;
                    // A message with no page number goes to page 0.
                    _storeQuery = _storeQuery with { Page = msg.Page ?? 0 };
                    await RenderCurrentStorePageAsync();
                    break;

                case "download":
                {
                    // A missing game or listing gives the same message as a game with no server.
                    var (game, _, listing) = ResolveStoreTarget(msg);
                    if (game is null || listing is null)
                    {
                        StatusText.Text = "Couldn't find that mod's server — is the game added?";
                        break;
                    }
                    var candidates = Vm.Servers.Where(r => r.Game == game).ToList();
                    if (candidates.Count == 0)
                    {
                        StatusText.Text = "Couldn't find that mod's server — is the game added?";
                        break;
                    }
                    // With exactly one server of that game it is used directly; with several the
                    // user picks, and a null pick queues nothing.
                    ServerRowViewModel? row = candidates.Count == 1
                        ? candidates[0]
                        : await PickInstanceAsync(game, candidates);
                    if (row is null) break;
                    // The download is queued rather than run here, so the handler returns at once.
                    _downloadQueue.Enqueue(new ModDownloadRequest(row.Id, row.Name, game, listing));
                    break;
                }

                case "setupGame":
                {
                    // Community holds a numeric server app id here; a non-numeric value opens the
                    // add-game dialog with a null name.
                    var game = int.TryParse(msg.Community, out var appId) ? ModCatalog.ByServerAppId(appId) : null;
                    await OpenAddGameDialogAsync(game?.Name);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }
}
