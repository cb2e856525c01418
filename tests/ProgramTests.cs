/*
 * Runs the built executable as a child mono process with given arguments and extra environment
 * variables, waits up to 90 seconds, and reads the result file the app writes beside it. One test
 * uses the --selftest switch. The other saves the fixture's server into the user config and then
 * uses the APP_APITEST variables to log in and tunnel through node 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BRIVIREX.Tests
{
    /// <summary>
    /// Starts BRIVIREX.exe under Mono the way a user does (DISPLAY comes from xvfb-run).
    /// </summary>
    [Collection("hosts")]
    public class ProgramTests
    {
        readonly Hosts _hosts;
        public ProgramTests(Hosts hosts) { _hosts = hosts; }

        static string Run(string args, string resultFile, params string[] env)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string result = Path.Combine(dir, resultFile);
            // Deleting the old result first means a file left by an earlier run cannot satisfy the
            // read at the end.
            File.Delete(result);
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "BRIVIREX.exe") + "\" " + args) { UseShellExecute = false };
            // env is read as name/value pairs; for example, "APP_USER", "demo" sets APP_USER=demo
            // for the child process.
            for (int i = 0; i < env.Length; i += 2) si.EnvironmentVariables[env[i]] = env[i + 1];
            using (Process p = Process.Start(si))
            {
                if (!p.WaitForExit(90000)) { p.Kill(); throw new Exception("BRIVIREX.exe did not exit"); }
            }
            return File.ReadAllText(result);
        }

        [Fact]
        public void SelfTestShowsLoginPanelAndExits()
        {
            string text = Run("--selftest", "app-selftest.txt");
            // The result file may start with a byte order mark, so it is trimmed before the prefix
            // check.
            Assert.StartsWith("READY", text.TrimStart('\uFEFF'));
            Assert.Contains("LoginVisible=True", text);
            Assert.Contains("MainVisible=False", text);
            Assert.Contains("GridColumns=6", text);
            Assert.Contains("Exception=none", text);
        }

        [Fact]
        public void ApiTestLogsInStoresTokenEncryptedAndTunnels()
        {
            AppConfig cfg = AppConfig.Load();
            cfg.ServerUrl = _hosts.ServerUrl;
            cfg.Save();
            string text = Run("", "app-apitest.txt", "APP_APITEST", "1", "APP_USER", "demo", "APP_PASS", "demo123");
            Assert.Contains("LOGIN=OK", text);
            Assert.Contains("TokenEncryptedAtRest=True", text);
            Assert.Contains("TokenPlaintextLeaked=False", text);
            Assert.Contains("NODES=4", text);
            Assert.Contains("Node0=本机节点 127.0.0.1:21080 proto=SOCKS5 supported=True", text);
            // Ping0 must be a positive number with nothing after err=, meaning node 0 answered
            // without an error.
            Assert.Matches("Ping0=[1-9][0-9]* err=\r?\n", text);
            Assert.Contains("LocalProxyStarted=True", text);
            Assert.Contains("ViaSocks5=", text);
            Assert.Contains("ViaHttpConnect=", text);
            Assert.Contains("LocalProxyStopped=True", text);
        }
    }
}
