/*
 * Prepares WinForms for the tray app and runs it on the calling thread. Initialize must come
 * before any window, as SetCompatibleTextRenderingDefault throws once one exists, and Run blocks
 * until the message loop ends.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Codice.Client.Common.Threading;
using Codice.Utils;

using PlasticFs.Gui;

namespace PlasticFs
{
    internal static class RunTrayApplication
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeConsole();

        internal static void Initialize()
        {
            DpiSettings.MakeProcessDpiAware();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.EnableVisualStyles();
        }

        internal static void Run(
            RunDynamicWorkspaces runDynamicWorkspaces,
            ShowNotification showNotification)
        {
            // Thread waiters get their timer builder before the tray app starts.
            ThreadWaiterBuilder.Initialize(new WinPlasticTimerBuilder());
            Application.Run(new TrayApp(
                runDynamicWorkspaces, showNotification.GetNotificationQueue()));
        }
    }
}
