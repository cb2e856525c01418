/*
 * One instance is shared by every class in the "hosts" collection. The constructor snapshots
 * config.json and finds the stubs folder by walking up from the test binary directory. It then
 * launches both processes and blocks until each port accepts a TCP connection before setting
 * ServerUrl. Node and FreePort are static helpers that tests call without the instance. Dispose
 * kills the launched processes and writes the snapshot back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BRIVIREX.Tests
{
    /// <summary>
    /// Starts the account server stand-in from stubs/ and a microsocks node as in
    /// stubs/accounts.json, and puts the user's config.json back afterwards.
    /// </summary>
    public sealed class Hosts : IDisposable
    {
        public const int NodePort = 21080;
        public readonly string ServerUrl;
        readonly List<Process> _procs = new List<Process>();
        readonly string _configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIVIREX", "config.json");
        readonly string _savedConfig;

        public Hosts()
        {
            // A null here records that no file existed. Dispose then leaves whatever the tests
            // wrote in place.
            _savedConfig = File.Exists(_configPath) ? File.ReadAllText(_configPath) : null;
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            int port = FreePort();
            Start("python3", "\"" + Path.Combine(root, "stubs", "account_server.py") + "\" " + port);
            Start("microsocks", "-i 127.0.0.1 -p " + NodePort + " -u node -P node-pass");
            WaitListening(port);
            WaitListening(NodePort);
            ServerUrl = "http://127.0.0.1:" + port + "/api";
        }

        internal static ProxyNode Node(int port, string password)
        {
            return new ProxyNode { Name = "test", Protocol = "socks5", Host = "127.0.0.1", Port = port, Username = "node", Password = password };
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free port. Stopping the listener releases it,
            // so another process could take the port before the caller binds it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void Start(string file, string args)
        {
            _procs.Add(Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }));
        }

        static void WaitListening(int port)
        {
            // Up to 100 attempts 100 ms apart, roughly ten seconds, before giving up with an
            // exception.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("nothing listens on " + port);
        }

        public void Dispose()
        {
            foreach (Process p in _procs)
            {
                // Errors are swallowed so that one process failing to die does not stop the others
                // from being killed or the config from being restored.
                try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
            }
            if (_savedConfig != null) File.WriteAllText(_configPath, _savedConfig);
        }
    }

    /// <summary>
    /// ICollectionFixture makes xUnit create one Hosts for the whole collection and dispose it
    /// after the collection's last test.
    /// </summary>
    [CollectionDefinition("hosts")]
    public class HostsCollection : ICollectionFixture<Hosts> { }
}
