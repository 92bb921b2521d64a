using System.Windows.Forms;

namespace PlasticFs.Gui {
    /// <summary>
    /// Static helpers that show modal message boxes captioned with the application name; every box
    /// without an owner uses the service-notification option, so it appears on the active desktop
    /// even when no user window owns it.
    /// </summary>
    internal static class ErrorForm
    {
        public static void ShowInfo(string infoMsg)
        {
            MessageBox.Show(
                infoMsg,
                APPLICATION_NAME,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1,
                MessageBoxOptions.ServiceNotification);
        }

        public static void ShowError(string errorMsg)
        {
            MessageBox.Show(errorMsg,
                APPLICATION_NAME,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1,
                MessageBoxOptions.ServiceNotification);
        }

        public static void ShowWarning(string warnMsg)
        {
            MessageBox.Show(
                warnMsg,
                APPLICATION_NAME,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1,
                MessageBoxOptions.ServiceNotification);
        }

        /// <summary>
        /// With ServiceNotification, MessageBox.Show throws ArgumentException when an owner is
        /// passed, so this overload leaves it out and the box belongs to the owner.
        /// </summary>
        public static void ShowError(IWin32Window owner, string errorMsg)
        {
            MessageBox.Show(
                owner,
                errorMsg,
                APPLICATION_NAME,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Returns true only when the user picks Yes; No or closing the box gives false.
        /// </summary>
        public static bool ShowYesOrNoQuestion(string message)
        {
            const MessageBoxButtons OK_CANCEL_BUTTONS = MessageBoxButtons.YesNo;
            const MessageBoxIcon PLASTIC_ICON = MessageBoxIcon.Question;
            // Button1 is Yes, so pressing Enter answers Yes.
            const MessageBoxDefaultButton PLASTIC_OPUT =
                MessageBoxDefaultButton.Button1;

            return MessageBox.Show(
                message,
                APPLICATION_NAME,
                OK_CANCEL_BUTTONS,
                PLASTIC_ICON,
                PLASTIC_OPUT,
                MessageBoxOptions.ServiceNotification) == DialogResult.Yes;
        }

        const string APPLICATION_NAME = "plasticfs";
    }
}
