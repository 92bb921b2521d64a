// Stand-in for WinFsp's installer: writes the registry keys that an installed WinFsp 2023
// (2.0.23075) leaves and that the program reads (Install/QueryRegistryAboutWinFsp.cs,
// WinFspUseMountPointManager.cs). Under Mono the registry is kept in files.
using System;

using Microsoft.Win32;

namespace Fsp.Install
{
    static class Install
    {
        static void Main()
        {
            using (RegistryKey productKey = Registry.LocalMachine.CreateSubKey(
                UNINSTALL_KEY + @"\" + PRODUCT_CODE))
            {
                productKey.SetValue("DisplayName", "WinFsp 2023");
                productKey.SetValue("Version", VERSION, RegistryValueKind.DWord);
                productKey.SetValue("UninstallString", "MsiExec.exe /X" + PRODUCT_CODE);
            }

            using (RegistryKey winFspKey = Registry.LocalMachine.CreateSubKey(WINFSP_KEY))
                winFspKey.SetValue("MountUseMountmgrFromFSD", 1, RegistryValueKind.DWord);

            Console.WriteLine("WinFsp 2023 (stand-in) installed.");
        }

        const string UNINSTALL_KEY =
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        const string WINFSP_KEY = @"SOFTWARE\WOW6432Node\WinFsp";
        const string PRODUCT_CODE = "{2F3F4E5A-0000-4000-8000-57494E465350}";
        // major << 24 | minor << 16 | patch, as InstallWinFspDriver builds it.
        const int VERSION = 2 << 24 | 0 << 16 | 23075;
    }
}
