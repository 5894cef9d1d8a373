/*
 * Keeps a tile grid in step with the view model's shelf order and runs each tile's play or stop
 * button. Resync edits Tiles in place so that it matches ShelfOrder, then refreshes the summary
 * text. It runs at construction, on every change to the view model's server list, and every three
 * seconds while the control is loaded, so tile state such as running counts is picked up even
 * without a list change. Clicks are routed back to the view model, or raised through TileOpened
 * for the host to handle.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Fenrania.App.ViewModels;

namespace Fenrania.App.Views;

public sealed partial class LibraryShelfView : UserControl
{
    private readonly MainViewModel _vm;
    private readonly DispatcherTimer _resyncTimer = new() { Interval = TimeSpan.FromSeconds(3) };

    internal ObservableCollection<ServerRowViewModel> Tiles { get; } = new();

    public event Action<ServerRowViewModel>? TileOpened;

    public LibraryShelfView(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        ShelfGrid.ItemsSource = Tiles;

        Resync();

        _vm.Servers.CollectionChanged += (_, _) => Resync();
        _resyncTimer.Tick += (_, _) => Resync();
        Loaded += (_, _) => _resyncTimer.Start();
        Unloaded += (_, _) => _resyncTimer.Stop();
    }

    private void Resync()
    {
        var ordered = _vm.ShelfOrder();

        // Stale tiles are removed first, walking backwards so that each removal leaves the indexes
        // still to be visited valid.
        for (var i = Tiles.Count - 1; i >= 0; i--)
        {
            if (!ordered.Contains(Tiles[i])) Tiles.RemoveAt(i);
        }

        // Each wanted item is then placed at index i by inserting or moving it, never by clearing
        // the list. For example, with Tiles [A,B,C] and the order [C,A], B is removed to give
        // [A,C], and then C is moved from index 1 to index 0.
        for (var i = 0; i < ordered.Count; i++)
        {
            var wanted = ordered[i];
            var current = Tiles.IndexOf(wanted);
            if (current < 0)
            {
                Tiles.Insert(i, wanted);
            }
            else if (current != i)
            {
                Tiles.Move(current, i);
            }

            // Art resolution is requested for every tile on every pass, including tiles that were
            // already in place.
            _vm.ResolveShelfArtAsync(wanted);
        }

        UpdateSummary();
    }

    private void UpdateSummary()
    {
        var running = Tiles.Count(r => r.IsRunning);
        SummaryText.Text = Tiles.Count switch
        {
            0 => "No servers yet",
            _ when running > 0 => $"{Tiles.Count} servers · {running} running",
            _ => $"{Tiles.Count} servers",
        };
    }

    private void OnTileClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is ServerRowViewModel row)
        {
            TileOpened?.Invoke(row);
        }
    }

    private void OnPlayStopClick(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not ServerRowViewModel row) return;

        // Lets the view model post its callbacks back onto this control's UI thread.
        Action<Action> uiDispatcher = a => DispatcherQueue.TryEnqueue(() => a());

        if (row.IsRunning)
        {
            _vm.RequestStop(row.Id, uiDispatcher);
            return;
        }

        // A tile that is not installed, or that has an update waiting, opens instead of launching.
        if (row.IsInstalled && row.Badge != VersionBadge.UpdateAvailable)
        {
            _vm.LaunchAttached(row.Id, uiDispatcher);
            return;
        }

        TileOpened?.Invoke(row);
    }

    private void OnTilePointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // The overlay is looked up by name within the hovered tile's template root.
        if (sender is FrameworkElement root && root.FindName("HoverOverlay") is FrameworkElement overlay)
        {
            overlay.Opacity = 1;
        }
    }

    private void OnTilePointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement root && root.FindName("HoverOverlay") is FrameworkElement overlay)
        {
            overlay.Opacity = 0;
        }
    }
}
