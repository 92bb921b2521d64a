/*
 * Shows a warning dialog with the message, a blank line, then a localized hint that Ctrl+C copies
 * the text.
 */
using System;

namespace PlasticFs
{
    internal static class ShowMessage
    {
        internal static void ShowWarning(string message)
        {
            Gui.ErrorForm.ShowWarning(string.Format("{0}{1}{1}{2}",
                    message,
                    Environment.NewLine,
                    Localization.Get().GetString(
                        Localization.Name.PressCtrlCToCopy)));
        }
    }
}
