/*
 * Picks each sidebar row's template: group header view models get HeaderTemplate, and every other
 * item gets ServerTemplate.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Fenrania.App;

public sealed class SidebarRowTemplateSelector : DataTemplateSelector
{
    public DataTemplate? HeaderTemplate { get; set; }
    public DataTemplate? ServerTemplate { get; set; }

    protected override DataTemplate SelectTemplateCore(object item) => item is ViewModels.GroupHeaderViewModel ? HeaderTemplate! : ServerTemplate!;
    /// <summary>
    /// Ignores the container, so both overloads pick the same template.
    /// </summary>
    protected override DataTemplate SelectTemplateCore(object item, DependencyObject container) => SelectTemplateCore(item);
}
