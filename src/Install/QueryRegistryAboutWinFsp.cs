/*
 * Looks for an installed WinFsp among the 32-bit uninstall entries under the local machine hive
 * and reports its packed version and its uninstall command. The first product whose display name
 * starts with the prefix decides the result: if that product has no Version value, the search ends
 * with false instead of trying later products.
 */
using System;

using Microsoft.Win32;

namespace PlasticFs.Install
{
    internal static class QueryRegistryAboutWinFsp
    {
        internal static bool TryGetCurrent(
            out uint version,
            out string uninstallString)
        {
            using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                // The key always exists on Windows; Mono's registry has it only once written.
                foreach (string productKeyName in uninstallKey?.GetSubKeyNames() ?? new string[0])
                {
                    using (RegistryKey productKey = uninstallKey.OpenSubKey(productKeyName))
                    {
                        if (!IsWinFspProductKey(productKey))
                            continue;

                        if (!TryGetVersionFromProductKey(productKey, out version))
                            break;

                        uninstallString = GetUninstallStringFromProductKey(productKey);
                        return true;
                    }
                }
            }

            version = 0;
            uninstallString = null;
            return false;
        }

        static bool IsWinFspProductKey(RegistryKey productKey)
        {
            string displayName = productKey.GetValue(DISPLAY_NAME) as string;
            // The prefix ends with a space, so only display names that have a space right after
            // the product word match.
            return displayName != null && displayName.StartsWith(WIN_FSP_PRODUCT_NAME);
        }

        static bool TryGetVersionFromProductKey(
            RegistryKey productKey,
            out uint version)
        {
            object oVersion = productKey.GetValue(VERSION_ENTRY);

            if (oVersion == null)
            {
                version = 0;
                return false;
            }

            // Version is read as a DWORD: any other value type makes the int cast throw, and a
            // negative value makes Convert.ToUInt32 throw OverflowException.
            version = Convert.ToUInt32((int)oVersion);
            return true;
        }

        static string GetUninstallStringFromProductKey(RegistryKey productKey)
        {
            // Null when the entry is missing or is not a string; ParseProductFromUninstallString
            // then rejects it.
            return productKey.GetValue(UNINSTALL_ENTRY) as string;
        }

        const string WIN_FSP_PRODUCT_NAME = "WinFsp ";
        const string UNINSTALL_ENTRY = "UninstallString";
        const string VERSION_ENTRY = "Version";
        const string DISPLAY_NAME = "DisplayName";
    }
}
