/*
 * A loopback target listener records the last request head and answers each connection with a
 * fixed HTTP/1.0 reply. Tests start a LocalProxyServer chained to the node on Hosts.NodePort and
 * reach the target three ways: the form's private SOCKS5 and CONNECT fetchers invoked through
 * reflection, and a plain proxied GET sent by PlainGet. They check the replies, how the plain GET
 * was rewritten, the byte counters, shutdown, and the failure replies when the target port is
 * closed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace BRIVIREX.Tests
{
    /// <summary>
    /// Clients through LocalProxyServer and the microsocks node to a target on loopback. The
    /// SOCKS5 and HTTP CONNECT clients are the form's own, from its headless API test.
    /// </summary>
    [Collection("hosts")]
    public class LocalProxyServerTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick the port; TargetPort reads the chosen port once Start has run.
        /// </summary>
        readonly TcpListener _target = new TcpListener(IPAddress.Loopback, 0);
        string _lastRequest = "";

        public LocalProxyServerTests()
        {
            // 目标：每个连接读一个请求头，回一行状态与一句正文后关闭
            _target.Start();
            // A background thread does not keep the test process alive. It serves connections one
            // at a time until Dispose stops the listener; AcceptTcpClient then throws, and the
            // empty catch ends the loop.
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient c = _target.AcceptTcpClient())
                        {
                            NetworkStream ns = c.GetStream();
                            StringBuilder sb = new StringBuilder();
                            while (!sb.ToString().EndsWith("\r\n\r\n")) sb.Append((char)ns.ReadByte());
                            // Written on the listener thread and read by the test after the reply
                            // has arrived, so it holds the request head of the most recent
                            // connection.
                            _lastRequest = sb.ToString();
                            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\nhello");
                            ns.Write(reply, 0, reply.Length);
                        }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { _target.Stop(); }

        int TargetPort { get { return ((IPEndPoint)_target.LocalEndpoint).Port; } }

        /// <summary>
        /// Calls a private static MainForm method by name with (port, host, targetPort) and returns
        /// its string result, for example "HTTP/1.0 200 OK" when SOCKS5 succeeds.
        /// </summary>
        static string FormClient(string name, int port, string host, int targetPort)
        {
            MethodInfo m = typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
            return (string)m.Invoke(null, new object[] { port, host, targetPort });
        }

        static string PlainGet(int port, string url)
        {
            using (TcpClient c = new TcpClient("127.0.0.1", port))
            {
                NetworkStream ns = c.GetStream();
                // The request uses the absolute-URL form sent to a proxy and carries a
                // Proxy-Connection header, which the test later expects to be stripped before
                // forwarding.
                byte[] req = Encoding.ASCII.GetBytes("GET " + url + " HTTP/1.1\r\nHost: x\r\nProxy-Connection: keep-alive\r\n\r\n");
                ns.Write(req, 0, req.Length);
                byte[] buf = new byte[4096];
                StringBuilder sb = new StringBuilder();
                int n;
                while ((n = ns.Read(buf, 0, buf.Length)) > 0) sb.Append(Encoding.ASCII.GetString(buf, 0, n));
                return sb.ToString();
            }
        }

        [Fact]
        public void SocksAndHttpClientsReachTargetThroughNode()
        {
            LocalProxyServer proxy = new LocalProxyServer();
            int port = Hosts.FreePort();
            proxy.Start(port, Hosts.Node(Hosts.NodePort, "node-pass"));
            try
            {
                // 域名原样交给节点解析
                Assert.Equal("HTTP/1.0 200 OK", FormClient("Socks5Fetch", port, "localhost", TargetPort));
                // The CONNECT fetcher reports the proxy's status line and then the target's,
                // joined by " | ".
                Assert.Equal("HTTP/1.1 200 Connection Established | HTTP/1.0 200 OK", FormClient("HttpTunnelFetch", port, "localhost", TargetPort));

                string page = PlainGet(port, "http://localhost:" + TargetPort + "/page?q=1");
                Assert.EndsWith("hello", page);
                // Before forwarding, the proxy must turn the absolute URL into a plain path, add
                // Connection: close and remove Proxy-Connection.
                Assert.StartsWith("GET /page?q=1 HTTP/1.1\r\n", _lastRequest);
                Assert.Contains("Connection: close\r\n", _lastRequest);
                Assert.DoesNotContain("Proxy-Connection", _lastRequest);

                Assert.True(proxy.TotalUp > 0);
                Assert.True(proxy.TotalDown > 0);
            }
            finally { proxy.Stop(); }
            Assert.False(proxy.Running);
            // After Stop, the port must refuse connections, which shows the listener was closed.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }

        [Fact]
        public void FailedUpstreamGetsProtocolFailureReply()
        {
            LocalProxyServer proxy = new LocalProxyServer();
            int port = Hosts.FreePort();
            // A second freed port with nothing listening, used as an unreachable target behind the
            // node.
            int closed = Hosts.FreePort();
            proxy.Start(port, Hosts.Node(Hosts.NodePort, "node-pass"));
            try
            {
                // The SOCKS5 fetcher shows the failure reply code in hex, while the HTTP CONNECT
                // path returns 502 Bad Gateway.
                Assert.StartsWith("CONNECT-FAIL-0x", FormClient("Socks5Fetch", port, "127.0.0.1", closed));
                Assert.Equal("TUNNEL-FAIL: HTTP/1.1 502 Bad Gateway", FormClient("HttpTunnelFetch", port, "127.0.0.1", closed));
                // 端口被占用时 Start 抛出异常
                Assert.ThrowsAny<SocketException>(() => new LocalProxyServer().Start(port, Hosts.Node(Hosts.NodePort, "node-pass")));
            }
            finally { proxy.Stop(); }
        }
    }
}
