using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Fenrania.App.ViewModels;
using Fenrania.Core.Workspace;

namespace Fenrania.App.Views;

/// <summary>
/// The redesigned window's content, hosted in MainWindow's RedesignRoot: the fleet pulse strip over
/// the library shelf, which gives way to a server's workspace when a tile or pulse dot is opened.
/// </summary>
public sealed partial class RedesignRootView : UserControl
{
    private readonly ServerWorkspaceView _workspace;

    public RedesignRootView(MainViewModel vm, WorkspaceSectionStore sections)
    {
        InitializeComponent();
        var shelf = new LibraryShelfView(vm);
        var pulse = new FleetPulseStrip(vm);
        _workspace = new ServerWorkspaceView(vm, sections);
        ShelfHost.Content = shelf;
        PulseHost.Content = pulse;
        WorkspaceHost.Content = _workspace;

        shelf.TileOpened += Open;
        pulse.DotClicked += Open;
        _workspace.BackRequested += () => ShowWorkspace(false);
    }

    private void Open(ServerRowViewModel row)
    {
        _workspace.SetServer(row);
        ShowWorkspace(true);
    }

    private void ShowWorkspace(bool show)
    {
        WorkspaceHost.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ShelfHost.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }
}
