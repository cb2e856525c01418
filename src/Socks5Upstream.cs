/*
 * Opens connections to a node and speaks the client side of SOCKS5. Handshake connects with a
 * timeout and offers one method, chosen by whether the node has a username. It authenticates when
 * the node asks for that method. Ping times the handshake alone, while Connect follows it with a
 * CONNECT request and reads the node's reply. ReadExact and WriteBytes are also used by
 * LocalProxyServer for its own framing. Expected network failures come back as a message in err
 * with a null or -1 result, and the socket is closed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BRIVIREX
{
    /// <summary>
    /// The SOCKS5 side towards a node: greeting, username/password authentication (RFC 1929) and
    /// CONNECT, with domain names sent as names so that the node resolves them.
    /// </summary>
    static class Socks5Upstream
    {
        /// <summary>
        /// Connects and completes the greeting; returns the milliseconds it took (at least 1), or
        /// -1 with err saying why.
        /// </summary>
        public static int Ping(ProxyNode node, int timeoutMs, out string err)
        {
            Stopwatch sw = Stopwatch.StartNew();
            TcpClient c = Handshake(node, timeoutMs, out err);
            if (c == null) return -1;
            // The elapsed time covers the TCP connect, the greeting and any authentication. A
            // sub-millisecond result is raised to 1 so it never equals 0, which LatencyMs uses for
            // untested.
            int ms = (int)sw.ElapsedMilliseconds;
            c.Close();
            return Math.Max(1, ms);
        }

        /// <summary>
        /// Opens a tunnel to host:port through the node. On failure returns null, with reply set
        /// to the node's SOCKS5 reply code (1, general failure, when the node gave none).
        /// </summary>
        public static TcpClient Connect(ProxyNode node, string host, int port, int timeoutMs, out byte reply, out string err)
        {
            reply = 1;
            TcpClient c = Handshake(node, timeoutMs, out err);
            if (c == null) return null;
            try
            {
                NetworkStream ns = c.GetStream();
                MemoryStream req = new MemoryStream();
                // Header: version 5, command 1 (CONNECT), reserved 0.
                req.WriteByte(5); req.WriteByte(1); req.WriteByte(0);
                IPAddress ip;
                // A literal IP is sent as type 1 or 4 with its raw bytes. Anything else is sent as
                // a type 3 name with a length prefix, so "a.test" goes as 6 followed by six ASCII
                // bytes.
                if (IPAddress.TryParse(host, out ip))
                {
                    req.WriteByte(ip.AddressFamily == AddressFamily.InterNetworkV6 ? (byte)4 : (byte)1);
                    byte[] a = ip.GetAddressBytes();
                    req.Write(a, 0, a.Length);
                }
                else
                {
                    byte[] h = Encoding.ASCII.GetBytes(host);
                    req.WriteByte(3);
                    req.WriteByte((byte)h.Length);
                    req.Write(h, 0, h.Length);
                }
                // The port is in network order, so 8080 becomes 0x1F 0x90.
                req.WriteByte((byte)((port >> 8) & 0xFF)); req.WriteByte((byte)(port & 0xFF));
                WriteBytes(ns, req.ToArray());

                // The reply header is version, code, reserved and address type. A non-zero code is
                // handed to the caller through reply.
                byte[] rep = ReadExact(ns, 4);
                if (rep == null) { err = "节点关闭了连接"; c.Close(); return null; }
                if (rep[1] != 0)
                {
                    reply = rep[1];
                    err = "节点无法连接目标 " + host + ":" + port + "（SOCKS5 应答 " + rep[1] + "）";
                    c.Close();
                    return null;
                }
                // The bound address must be read off before the tunnel carries data: 4 bytes for
                // IPv4, 16 for IPv6, or a length-prefixed name for any other type, plus 2 port
                // bytes.
                int addrLen = rep[3] == 1 ? 4 : (rep[3] == 4 ? 16 : -1);
                if (addrLen < 0)
                {
                    byte[] l = ReadExact(ns, 1);
                    addrLen = l == null ? 0 : l[0];
                }
                if (ReadExact(ns, addrLen + 2) == null) { err = "节点关闭了连接"; c.Close(); return null; }
                reply = 0;
                // 隧道建立后可以长时间空闲
                c.ReceiveTimeout = 0;
                c.SendTimeout = 0;
                return c;
            }
            catch (Exception ex)
            {
                err = "节点通信失败：" + ex.Message;
                c.Close();
                return null;
            }
        }

        static TcpClient Handshake(ProxyNode node, int timeoutMs, out string err)
        {
            err = null;
            TcpClient c = new TcpClient();
            try
            {
                // Waiting on BeginConnect gives a connect timeout. On timeout the pending attempt
                // is abandoned by closing the client.
                IAsyncResult ar = c.BeginConnect(node.Host, node.Port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    err = "连接节点超时";
                    c.Close();
                    return null;
                }
                c.EndConnect(ar);
                // These timeouts cover the handshake and the CONNECT exchange. An expired read
                // surfaces as an IOException and maps to the timeout message below.
                c.ReceiveTimeout = timeoutMs;
                c.SendTimeout = timeoutMs;
                NetworkStream ns = c.GetStream();

                bool auth = !string.IsNullOrEmpty(node.Username);
                // A single method is offered: 2 (username/password) when a username is set,
                // otherwise 0 (none).
                WriteBytes(ns, new byte[] { 5, 1, (byte)(auth ? 2 : 0) });
                byte[] g = ReadExact(ns, 2);
                // If the node picks 0 even though method 2 was offered, the last branch accepts it
                // and no credentials are sent.
                if (g == null || g[0] != 5) err = "节点不是 SOCKS5 服务";
                else if (g[1] == 2 && auth)
                {
                    // RFC 1929 sub-negotiation: version 1, then the username and password in
                    // UTF-8, each with a length prefix. Any status other than 0 in the 2-byte
                    // answer is a failure.
                    byte[] u = Encoding.UTF8.GetBytes(node.Username);
                    byte[] p = Encoding.UTF8.GetBytes(node.Password ?? "");
                    MemoryStream m = new MemoryStream();
                    m.WriteByte(1);
                    m.WriteByte((byte)u.Length); m.Write(u, 0, u.Length);
                    m.WriteByte((byte)p.Length); m.Write(p, 0, p.Length);
                    WriteBytes(ns, m.ToArray());
                    byte[] r = ReadExact(ns, 2);
                    if (r == null || r[1] != 0) err = "节点认证失败（用户名或密码错误）";
                }
                else if (g[1] != 0) err = "节点不接受所提供的认证方式";
            }
            catch (SocketException ex)
            {
                err = ex.SocketErrorCode == SocketError.ConnectionRefused ? "节点拒绝连接" : "连接节点失败：" + ex.Message;
            }
            catch (IOException)
            {
                err = "节点响应超时或连接中断";
            }
            if (err == null) return c;
            c.Close();
            return null;
        }

        /// <summary>
        /// Exactly count bytes, or null when the stream ends first.
        /// </summary>
        public static byte[] ReadExact(Stream s, int count)
        {
            byte[] buf = new byte[count];
            int off = 0;
            while (off < count)
            {
                // Loops because a network read may return fewer bytes than asked for. A count of 0
                // returns an empty array without reading.
                int n = s.Read(buf, off, count - off);
                if (n <= 0) return null;
                off += n;
            }
            return buf;
        }

        public static void WriteBytes(Stream s, byte[] bytes)
        {
            s.Write(bytes, 0, bytes.Length);
            s.Flush();
        }
    }
}
