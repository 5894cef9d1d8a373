/*
 * Shows a modal choice of which running server to keep and returns its id, or null if the dialog
 * is closed without the primary button. PickAsync first settles a preselected id, then rebuilds
 * one radio button per server and lets each button's Checked handler overwrite the shared
 * _selectedId. That field is only read after ShowAsync returns, so whatever option was last
 * checked wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Fenrania.Core.Account;

namespace Fenrania.App.Views;

public sealed partial class KeepServerDialog : ContentDialog
{
    private const string GroupName = "KeepServerDialogGroup";
    private static readonly Microsoft.UI.Xaml.Media.Brush TextBrush
        = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 223, 230, 238));

    private string? _selectedId;

    public KeepServerDialog()
    {
        InitializeComponent();
    }

    public async Task<string?> PickAsync(
        IReadOnlyList<RunningServer> running, string? defaultId, Func<string, string> nameOf)
    {
        // The caller's default is honoured only if it names a server in the list; otherwise
        // KeepSelector decides the initial choice.
        _selectedId = defaultId is not null && running.Any(r => r.Id == defaultId)
            ? defaultId
            : KeepSelector.Choose(running);

        OptionsPanel.Children.Clear();
        // Busiest servers come first, and ties go to the one started earliest.
        foreach (var r in running.OrderByDescending(x => x.PlayerCount).ThenBy(x => x.StartedUtc))
        {
            var radio = new RadioButton
            {
                GroupName = GroupName,
                Tag = r.Id,
                IsChecked = r.Id == _selectedId,
                Foreground = TextBrush,
                Content = $"{nameOf(r.Id)}  ·  {r.PlayerCount} player{(r.PlayerCount == 1 ? "" : "s")}  ·  up {FormatUptime(DateTime.UtcNow - r.StartedUtc)}",
            };
            // Each button carries its server id in Tag, so the handler needs no closure over the
            // loop variable.
            radio.Checked += (_, _) => _selectedId = (string)radio.Tag;
            OptionsPanel.Children.Add(radio);
        }

        var result = await ShowAsync();
        return result == ContentDialogResult.Primary ? _selectedId : null;
    }

    /// <summary>
    /// A negative span is clamped to zero, and anything under an hour shows at least "1m". For
    /// example, 30 seconds gives "1m", 45 minutes gives "45m", and 90 minutes gives "1h 30m".
    /// </summary>
    private static string FormatUptime(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span.TotalHours >= 1) return $"{(int)span.TotalHours}h {span.Minutes}m";
        return $"{Math.Max(1, (int)span.TotalMinutes)}m";
    }
}
