/*
 * Tests AppConfig persistence in the per-user config.json. Settings must round-trip through Save
 * and Load, and the token must be written only in DPAPI-prefixed encrypted form. A token that
 * cannot be decrypted loads as empty, and clearing the token removes the encrypted entry. Logging
 * in through MainForm must update its settings server box, and autostart must toggle through the
 * Run key. The Hosts fixture writes back the config file it found once the collection is done.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BRIVIREX.Tests
{
    [Collection("hosts")]
    public class AppConfigTests
    {
        static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIVIREX", "config.json");
        readonly Hosts _hosts;
        public AppConfigTests(Hosts hosts) { _hosts = hosts; }

        [Fact]
        public void SettingsComeBackAndTokenIsOnlyStoredEncrypted()
        {
            AppConfig c = AppConfig.Load();
            c.Token = "token-" + Guid.NewGuid().ToString("N");
            c.LocalPort = 12345;
            c.MinimizeToTray = true;
            c.Failover = false;
            c.SelectedNodeId = 2;
            c.Save();

            string raw = File.ReadAllText(ConfigPath);
            Assert.Contains("DPAPI:", raw);
            // The plaintext token must not appear anywhere in the file, only the prefixed
            // ciphertext.
            Assert.DoesNotContain(c.Token, raw);

            AppConfig back = AppConfig.Load();
            Assert.Equal(c.Token, back.Token);
            Assert.Equal(c.DeviceId, back.DeviceId);
            Assert.Equal(12345, back.LocalPort);
            Assert.True(back.MinimizeToTray);
            Assert.False(back.Failover);
            Assert.Equal(2, back.SelectedNodeId);

            // 无法解密的令牌读回为空
            File.WriteAllText(ConfigPath, raw.Replace("DPAPI:", "DPAPI:AAAA"));
            Assert.Equal("", AppConfig.Load().Token);

            // 退出登录：清空的令牌不再留在配置里
            back.Token = "";
            back.Save();
            Assert.DoesNotContain("DPAPI:", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void SettingsServerBoxFollowsLoginToAnotherServer()
        {
            AppConfig c = AppConfig.Load();
            // A different server URL is saved first, so the final assertion can only pass if the
            // login replaced the box's text with the fixture's server.
            c.ServerUrl = "http://127.0.0.1:9/api";
            c.Token = "";
            c.Save();
            // 窗口句柄建在本线程：登录后后台线程的界面回调只排队，不弹更新提示
            MainForm form = new MainForm();
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            // DoLogin and _txtSetServer are private, so reflection is used to reach them. DoLogin
            // is given the fixture's server rather than the saved one.
            typeof(MainForm).GetMethod("DoLogin", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { _hosts.ServerUrl, "demo", "demo123" });
            TextBox box = (TextBox)typeof(MainForm).GetField("_txtSetServer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            // 保存设置写回的是这个框里的服务器
            Assert.Equal(_hosts.ServerUrl, box.Text);
        }

        [Fact]
        public void AutoStartIsKeptInRunKey()
        {
            bool before = AppConfig.IsAutoStart();
            // The finally block sets autostart back to its value before the test, even if an
            // assertion fails midway.
            try
            {
                AppConfig.SetAutoStart(true);
                Assert.True(AppConfig.IsAutoStart());
                AppConfig.SetAutoStart(false);
                Assert.False(AppConfig.IsAutoStart());
            }
            finally { AppConfig.SetAutoStart(before); }
        }
    }
}
