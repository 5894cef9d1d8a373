/*
 * Holds the display state of a header row that groups servers under one game: fixed identity
 * values, an icon, a child-server count and a collapsed flag. Each settable property raises
 * PropertyChanged for itself and for the read-only properties computed from it, so bound views
 * refresh the summary text and chevrons without further calls.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Fenrania.App.ViewModels;

/// <summary>
/// Represents a group header that aggregates multiple servers under one game/app.
/// Supports expand/collapse state.
/// </summary>
public sealed class GroupHeaderViewModel : INotifyPropertyChanged
{
    private BitmapImage? _icon;
    private int _count;
    private bool _collapsed;

    public GroupHeaderViewModel(string groupId, int appId, string gameName)
    {
        GroupId = groupId;
        AppId = appId;
        GameName = gameName;
    }

    // ---- Identity ---------------------------------------------------------
    public string GroupId { get; }
    public int AppId { get; }
    public string GameName { get; }

    // ---- Icon -------------------------------------------------------------
    public BitmapImage? IconSource
    {
        get => _icon;
        set => Set(ref _icon, nameof(IconSource), value);
    }

    // ---- Count (number of child servers) ----------------------------------
    public int Count
    {
        get => _count;
        set
        {
            // Equal values return without notifying, so reassigning the same count raises no
            // events.
            if (_count != value)
            {
                _count = value;
                Notify(nameof(Count));
                // SummaryText has no backing field, so it must be announced whenever the count
                // changes.
                Notify(nameof(SummaryText));
            }
        }
    }

    /// <summary>
    /// A count of 1 gives "1 server"; 0 or 3 give "0 servers" or "3 servers".
    /// </summary>
    public string SummaryText => _count == 1 ? "1 server" : $"{_count} servers";

    // ---- Collapsed state + computed visibility ----------------------------
    public bool IsCollapsed
    {
        get => _collapsed;
        set
        {
            if (_collapsed == value) return;
            _collapsed = value;
            Notify(nameof(IsCollapsed));
            // Both chevron visibilities derive from _collapsed, so exactly one is Visible and both
            // are re-announced.
            Notify(nameof(CollapsedChevronVisibility));
            Notify(nameof(ExpandedChevronVisibility));
        }
    }

    // Visibility of the chevrons, computed directly from the collapsed state.
    public Visibility CollapsedChevronVisibility
        => _collapsed ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ExpandedChevronVisibility
        => _collapsed ? Visibility.Collapsed : Visibility.Visible;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Unlike Count and IsCollapsed, this assigns and notifies on every call, even when the value
    /// is unchanged.
    /// </summary>
    private void Set<T>(ref T field, string name, T value)
    {
        field = value;
        Notify(name);
    }
}
