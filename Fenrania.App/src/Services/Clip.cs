using Windows.ApplicationModel.DataTransfer;

namespace Fenrania.App.Services;

/// <summary>Puts text on the clipboard.</summary>
public static class Clip
{
    /// <summary>False for null or empty text and when the clipboard is busy (another app holds it).</summary>
    public static bool TryCopy(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        try
        {
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            return true;
        }
        catch { return false; }
    }
}
