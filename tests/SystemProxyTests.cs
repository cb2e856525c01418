/*
 * Exercises SystemProxy against the current user's Internet Settings registry key. The test seeds
 * the user's values and enables the local proxy twice. It then checks that Disable restores the
 * seeded values and drops the backup, and that a second Disable with no backup turns the proxy
 * off.
 */
using Microsoft.Win32;
using Xunit;

namespace BRIVIREX.Tests
{
    public class SystemProxyTests
    {
        const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        [Fact]
        public void EnableThenDisableBringsBackUsersValues()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                k.SetValue("ProxyServer", "corp-proxy:3128", RegistryValueKind.String);
                // ProxyOverride is absent before Enable and must still be absent after Disable, so
                // the restore has to remove values the user never had.
                k.DeleteValue("ProxyOverride", false);
            }

            SystemProxy.Enable(10808);
            // 自动切换节点时会再次 Enable，备份仍是用户原来的设置
            SystemProxy.Enable(10808);
            Assert.True(SystemProxy.IsEnabled());
            Assert.Equal("127.0.0.1:10808", SystemProxy.CurrentServer());
            Assert.True(SystemProxy.HasBackup());

            SystemProxy.Disable();
            Assert.False(SystemProxy.HasBackup());
            Assert.True(SystemProxy.IsEnabled());
            Assert.Equal("corp-proxy:3128", SystemProxy.CurrentServer());
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SettingsKey))
                Assert.Null(k.GetValue("ProxyOverride"));

            // 没有备份时 Disable 只关闭代理
            SystemProxy.Disable();
            Assert.False(SystemProxy.IsEnabled());
        }
    }
}
