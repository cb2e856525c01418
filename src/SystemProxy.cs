/*
 * Points the current user's WinINet proxy settings at the local proxy and restores them later. The
 * first time, Enable copies the three proxy values into a backup key marked by a Saved value, then
 * writes the loopback address. Disable writes the copies back, deletes any value that had no copy,
 * and removes the backup. Both end by telling WinINet to reload its settings. Repeated Enable
 * calls keep the first backup, so Disable restores the state from before the first Enable.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BRIVIREX
{
    /// <summary>
    /// The user's proxy in HKCU\...\Internet Settings. Enable backs up the user's own values once,
    /// under HKCU\Software\BRIVIREX\ProxyBackup, and Disable puts them back.
    /// </summary>
    static class SystemProxy
    {
        const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        const string BackupKey = @"Software\BRIVIREX\ProxyBackup";
        static readonly string[] Names = { "ProxyEnable", "ProxyServer", "ProxyOverride" };

        const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        const int INTERNET_OPTION_REFRESH = 37;

        [DllImport("wininet.dll", SetLastError = true)]
        static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        public static void Enable(int port)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                // Checking the marker rather than the values means an originally absent value is
                // remembered too, as a missing entry in the backup.
                if (!HasBackup())
                {
                    using (RegistryKey b = Registry.CurrentUser.CreateSubKey(BackupKey))
                    {
                        foreach (string n in Names)
                        {
                            object v = k.GetValue(n);
                            // Each value keeps its registry kind, so ProxyEnable is restored as a
                            // DWORD.
                            if (v != null) b.SetValue(n, v, k.GetValueKind(n));
                        }
                        b.SetValue("Saved", 1, RegistryValueKind.DWord);
                    }
                }
                k.SetValue("ProxyServer", "127.0.0.1:" + port, RegistryValueKind.String);
                // Entries in this list bypass the proxy: localhost, the 127 range, and plain host
                // names without dots (<local>).
                k.SetValue("ProxyOverride", "localhost;127.*;<local>", RegistryValueKind.String);
                k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            }
            NotifyChanged();
        }

        /// <summary>
        /// Restores the backed-up values and removes the backup; with no backup it only turns the
        /// proxy off.
        /// </summary>
        public static void Disable()
        {
            bool restored = false;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SettingsKey))
            using (RegistryKey b = Registry.CurrentUser.OpenSubKey(BackupKey))
            {
                if (b != null && b.GetValue("Saved") != null)
                {
                    foreach (string n in Names)
                    {
                        object v = b.GetValue(n);
                        // A value missing from the backup was absent before Enable, so it is
                        // deleted rather than set.
                        if (v == null) k.DeleteValue(n, false);
                        else k.SetValue(n, v, b.GetValueKind(n));
                    }
                    restored = true;
                }
                else k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            }
            // The backup is removed only after a restore, so HasBackup is false for the next
            // Enable.
            if (restored) Registry.CurrentUser.DeleteSubKeyTree(BackupKey, false);
            NotifyChanged();
        }

        public static bool IsEnabled()
        {
            // A missing key or a missing ProxyEnable value counts as disabled.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SettingsKey))
                return k != null && Convert.ToInt32(k.GetValue("ProxyEnable", 0)) != 0;
        }

        public static String CurrentServer()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SettingsKey))
                return k == null ? "" : Convert.ToString(k.GetValue("ProxyServer", ""));
        }

        public static bool HasBackup()
        {
            using (RegistryKey b = Registry.CurrentUser.OpenSubKey(BackupKey))
                return b != null && b.GetValue("Saved") != null;
        }

        static void NotifyChanged()
        {
            // 通知 WinINet 代理设置已变更；没有 wininet.dll（如 Mono）时调用失败，不影响注册表修改
            try
            {
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch (Exception) { }
        }
    }
}
