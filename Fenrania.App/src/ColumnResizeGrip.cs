using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Fenrania.App;

/// <summary>
/// Splitter-style drag handle for the workspace column: an overlay that resizes the column on horizontal drag.
/// </summary>
public sealed class ColumnResizeGrip : ContentControl
{
    /// <summary>
    /// Sizing a column needs no content of its own; the control only supplies the cursor, hit area
    /// and alignment.
    /// </summary>
    public ColumnResizeGrip()
    {
        // Resize cursor owned by the control itself.
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        // Stretching lets any content fill the whole grip, so the drag area matches the grip's
        // bounds.
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        // A drag handle has no keyboard action, so a tab stop would only add a dead focus step.
        IsTabStop = false; // don't add a focus stop to the tab order
    }
}
