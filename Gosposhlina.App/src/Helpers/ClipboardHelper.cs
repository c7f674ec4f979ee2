using Windows.ApplicationModel.DataTransfer;

namespace Gosposhlina.App.Helpers;

public static class ClipboardHelper
{
    /// <summary>
    /// Puts the text on the Windows clipboard.
    /// </summary>
    public static void CopyText(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }
}
