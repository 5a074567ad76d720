/*
 * Reports whether each of two installs is present by opening its registry key under
 * HKEY_LOCAL_MACHINE read-only; only the key's existence counts, and no values are read.
 */
using Microsoft.Win32;

internal class InstallChecks
{
    internal static bool IsDaInstalled()
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Drew Technologies, Inc.\\IM_DA_net8", false))
        {
            // A missing key gives null; the using block closes any key that did open before the
            // method returns.
            if (key == null)
            {
                return false;
            }
        }
        return true;
    }

    internal static bool IsDtInstalled()
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Drew Technologies, Inc.\\IM_DT_net8", false))
        {
            if (key == null)
            {
                return false;
            }
        }
        return true;
    }
}
