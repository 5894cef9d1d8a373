/*
 * Mirrors the view model's server rows into a name-sorted collection bound to PulseItems, and
 * raises DotClicked with the row behind a clicked dot. Resync runs at construction, on every
 * change to Servers, and every three seconds while the control is loaded, which also picks up
 * order changes that raise no collection event, such as a renamed row.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Fenrania.App.ViewModels;

namespace Fenrania.App.Views;

public sealed partial class FleetPulseStrip : UserControl
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Runs only between Loaded and Unloaded.
    /// </summary>
    private readonly DispatcherTimer _resyncTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3),
    };

    internal ObservableCollection<ServerRowViewModel> Tiles { get; } = new();

    public FleetPulseStrip(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        PulseItems.ItemsSource = Tiles;

        // Initial fill plus live shape sync via collection change events.
        Resync();
        _vm.Servers.CollectionChanged += (_, _) => Resync();

        _resyncTimer.Tick += (_, _) => Resync();
        Loaded += (_, _) => _resyncTimer.Start();
        Unloaded += (_, _) => _resyncTimer.Stop();
    }

    public event Action<ServerRowViewModel>? DotClicked;

    /// Mirror <c>MainViewModel.Servers</c>, sorted by name, into <c>Tiles</c>
    /// while preserving the existing tile instances for any rows that haven't
    /// been removed or recreated.
    private void Resync()
    {
        // Sorting is ordinal and ignores case, so "beta" and "Alpha" come out as Alpha, beta.
        var desired = _vm.Servers.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // Walking backwards keeps the indexes of tiles not yet visited valid after each RemoveAt.
        for (int i = Tiles.Count - 1; i >= 0; i--)
        {
            if (!desired.Contains(Tiles[i])) Tiles.RemoveAt(i);
        }

        // Slots below i are already final, so an existing tile is found at i or later; e.g. Tiles
        // [C, A] and desired [A, B, C]: A moves 1→0, B is inserted at 1, C already sits at 2.
        // Existing tile instances are kept instead of refilling the list.
        for (int i = 0; i < desired.Count; i++)
        {
            int existing = Tiles.IndexOf(desired[i]);
            if (existing < 0)
            {
                Tiles.Insert(i, desired[i]);
            }
            else if (existing != i)
            {
                Tiles.Move(existing, i);
            }
        }
    }

    private void OnPulseDotClick(object sender, RoutedEventArgs e)
    {
        // Each dot's DataContext is the row it represents.
        if ((sender as FrameworkElement)?.DataContext is ServerRowViewModel row)
        {
            DotClicked?.Invoke(row);
        }
    }
}
