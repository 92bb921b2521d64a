// Stand-in for the client library's DPI settings: tells Windows that the process draws for the
// screen's DPI itself. Elsewhere (Mono) there is no user32 and nothing to tell.
using System;
using System.Runtime.InteropServices;

namespace Codice.Utils
{
    public static class DpiSettings
    {
        public static void MakeProcessDpiAware()
        {
            try
            {
                SetProcessDPIAware();
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();
    }
}
