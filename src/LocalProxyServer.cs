/*
 * Runs a loopback listener for local clients and tells SOCKS5 from HTTP proxy traffic by the first
 * byte. It opens a tunnel to the requested target through the chosen node via Socks5Upstream and
 * relays bytes both ways. Start launches a background accept thread, each connection gets its own
 * thread, and each relay adds a second thread for the download direction. Open sockets are kept in
 * a shared list so Stop can close them all, and the byte totals and session count are updated with
 * Interlocked. Start throws if called again before Stop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BRIVIREX
{
    /// <summary>
    /// The local proxy on 127.0.0.1: takes SOCKS5 clients (no authentication, CONNECT) and HTTP
    /// proxy clients (CONNECT and absolute-URI requests) and tunnels each through the node.
    /// </summary>
    sealed class LocalProxyServer
    {
        /// <summary>
        /// Used for the node connect and handshake; Socks5Upstream.Connect clears the socket
        /// timeouts once the tunnel is up.
        /// </summary>
        const int UpstreamTimeoutMs = 10000;

        TcpListener _listener;
        /// <summary>
        /// Locked on itself. Holds both client and upstream sockets so Stop can close live
        /// sessions.
        /// </summary>
        readonly List<TcpClient> _open = new List<TcpClient>();
        int _sessions;
        long _up, _down;

        public event EventHandler<string> Log;

        public bool Running { get { return _listener != null; } }
        public ProxyNode Node { get; private set; }
        public int Sessions { get { return _sessions; } }
        public long TotalUp { get { return Interlocked.Read(ref _up); } }
        public long TotalDown { get { return Interlocked.Read(ref _down); } }

        public void Start(int port, ProxyNode node)
        {
            if (_listener != null) throw new InvalidOperationException("本地代理已在运行");
            // Binding only to loopback keeps the listener off other machines. A port already in
            // use throws from l.Start before any field changes.
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            Node = node;
            Interlocked.Exchange(ref _up, 0);
            Interlocked.Exchange(ref _down, 0);
            _listener = l;
            // The node is captured per listener, so running sessions keep the node they started
            // with.
            new Thread(delegate() { AcceptLoop(l, node); }) { IsBackground = true }.Start();
            OnLog("本地代理已启动：127.0.0.1:" + port + "，节点 " + node.Name);
        }

        public void Stop()
        {
            TcpListener l = _listener;
            if (l == null) return;
            // Clearing _listener first makes Running false, so Serve does not log the errors
            // caused by the closes below. Stopping the listener ends AcceptLoop through its
            // exception.
            _listener = null;
            try { l.Stop(); } catch (Exception) { }
            lock (_open)
            {
                foreach (TcpClient c in _open)
                {
                    try { c.Close(); } catch (Exception) { }
                }
                _open.Clear();
            }
            OnLog("本地代理已停止");
        }

        void OnLog(string message)
        {
            EventHandler<string> h = Log;
            if (h != null) h(this, message);
        }

        void AcceptLoop(TcpListener l, ProxyNode node)
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(delegate() { Serve(c, node); }) { IsBackground = true }.Start();
            }
        }

        void Track(TcpClient c, bool open)
        {
            lock (_open)
            {
                if (open) _open.Add(c);
                else _open.Remove(c);
            }
        }

        void Serve(TcpClient client, ProxyNode node)
        {
            Interlocked.Increment(ref _sessions);
            Track(client, true);
            TcpClient up = null;
            try
            {
                NetworkStream cs = client.GetStream();
                // 5 is the SOCKS version byte, and any other positive byte is taken as the start
                // of an HTTP request line. A 0 byte or end of stream (-1) ends the session without
                // a reply.
                int first = cs.ReadByte();
                if (first == 5) up = ServeSocks5(cs, node);
                else if (first > 0) up = ServeHttp(cs, (byte)first, node);
                if (up != null)
                {
                    Track(up, true);
                    // Relay blocks until both directions finish, so the finally below runs only
                    // after the tunnel is done.
                    Relay(client, up);
                }
            }
            catch (Exception ex)
            {
                if (Running) OnLog("代理会话出错：" + ex.Message);
            }
            finally
            {
                if (up != null) { Track(up, false); up.Close(); }
                Track(client, false);
                client.Close();
                Interlocked.Decrement(ref _sessions);
            }
        }

        TcpClient ServeSocks5(NetworkStream cs, ProxyNode node)
        {
            // Greeting: a method count and that many method ids follow the version byte. Only
            // method 0 (no authentication) is accepted; otherwise 0xFF tells the client that no
            // method is acceptable.
            byte[] n = Socks5Upstream.ReadExact(cs, 1);
            byte[] methods = n == null ? null : Socks5Upstream.ReadExact(cs, n[0]);
            if (methods == null) return null;
            if (Array.IndexOf(methods, (byte)0) < 0)
            {
                Socks5Upstream.WriteBytes(cs, new byte[] { 5, 0xFF });
                return null;
            }
            Socks5Upstream.WriteBytes(cs, new byte[] { 5, 0 });

            // The request header is version, command, reserved and address type. The whole
            // request, address and port included, is read before the command is checked.
            byte[] h = Socks5Upstream.ReadExact(cs, 4);
            if (h == null) return null;
            string host;
            if (h[3] == 3)
            {
                byte[] len = Socks5Upstream.ReadExact(cs, 1);
                byte[] name = len == null ? null : Socks5Upstream.ReadExact(cs, len[0]);
                if (name == null) return null;
                host = Encoding.ASCII.GetString(name);
            }
            else
            {
                // Type 4 is a 16-byte IPv6 address; any other non-name type is read as 4 bytes of
                // IPv4.
                byte[] addr = Socks5Upstream.ReadExact(cs, h[3] == 4 ? 16 : 4);
                if (addr == null) return null;
                host = new IPAddress(addr).ToString();
            }
            byte[] p = Socks5Upstream.ReadExact(cs, 2);
            if (p == null) return null;
            // The port is big-endian, so bytes 0x01 0xBB give 443.
            int port = (p[0] << 8) | p[1];
            if (h[1] != 1)
            {
                // 仅支持 CONNECT
                Socks5Upstream.WriteBytes(cs, SocksReply(7));
                return null;
            }

            byte rep;
            TcpClient up = OpenUpstream(node, host, port, out rep);
            // The node's reply code is passed back to the client: 0 with a tunnel, or the failure
            // code (1 when the node gave none) with a null result.
            Socks5Upstream.WriteBytes(cs, SocksReply(rep));
            return up;
        }

        static byte[] SocksReply(byte rep)
        {
            // Ten bytes: version, code, reserved, address type 1, then four zero address bytes and
            // two zero port bytes.
            return new byte[] { 5, rep, 0, 1, 0, 0, 0, 0, 0, 0 };
        }

        TcpClient ServeHttp(NetworkStream cs, byte first, ProxyNode node)
        {
            string head = ReadHead(cs, first);
            if (head == null) return null;
            string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            // The request line splits into method, target and version; fewer than three parts is
            // rejected.
            string[] parts = lines[0].Split(' ');
            if (parts.Length < 3) { HttpError(cs, "400 Bad Request"); return null; }
            byte rep;

            if (string.Equals(parts[0], "CONNECT", StringComparison.OrdinalIgnoreCase))
            {
                // LastIndexOf handles IPv6 targets: "[::1]:443" splits at the final colon into
                // "[::1]", trimmed to "::1", and port 443. A target with no colon, or one starting
                // with a colon, is rejected.
                int colon = parts[1].LastIndexOf(':');
                int port;
                if (colon <= 0 || !int.TryParse(parts[1].Substring(colon + 1), out port)) { HttpError(cs, "400 Bad Request"); return null; }
                string host = parts[1].Substring(0, colon).Trim('[', ']');
                TcpClient tunnel = OpenUpstream(node, host, port, out rep);
                if (tunnel == null) { HttpError(cs, "502 Bad Gateway"); return null; }
                // After the 200 line the connection is a raw tunnel and is relayed byte for byte.
                Socks5Upstream.WriteBytes(cs, Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                return tunnel;
            }

            // 浏览器经系统代理访问 http:// 页面时发来的绝对 URI 请求
            Uri uri;
            // Only absolute http URIs are forwarded here; anything else, including an https
            // absolute URI, gets a 400.
            if (!Uri.TryCreate(parts[1], UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp)
            {
                HttpError(cs, "400 Bad Request");
                return null;
            }
            TcpClient up = OpenUpstream(node, uri.DnsSafeHost, uri.Port, out rep);
            if (up == null) { HttpError(cs, "502 Bad Gateway"); return null; }
            StringBuilder sb = new StringBuilder();
            sb.Append(parts[0] + " " + uri.PathAndQuery + " " + parts[2] + "\r\n");
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0) continue;
                // Hop-by-hop connection headers are dropped and replaced by the single Connection:
                // close added below.
                if (line.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("Keep-Alive:", StringComparison.OrdinalIgnoreCase))
                    continue;
                sb.Append(line + "\r\n");
            }
            // 每个连接只转发一个请求，下一个请求可能发往别的主机
            sb.Append("Connection: close\r\n\r\n");
            // Only the header is sent here. Any body bytes flow through Relay unchanged, because
            // ReadHead stopped at the blank line.
            Socks5Upstream.WriteBytes(up.GetStream(), Encoding.ASCII.GetBytes(sb.ToString()));
            return up;
        }

        /// <summary>
        /// Reads the request header up to and including the blank line, byte by byte, so that
        /// nothing of the body is consumed; null when the client closes first or it is too long.
        /// </summary>
        static string ReadHead(NetworkStream cs, byte first)
        {
            List<byte> buf = new List<byte>();
            buf.Add(first);
            // The 64 KiB cap limits how much is buffered for a client that never sends a blank
            // line.
            while (buf.Count < 65536)
            {
                int b = cs.ReadByte();
                if (b < 0) return null;
                buf.Add((byte)b);
                int c = buf.Count;
                // The last four bytes are checked for CR LF CR LF. The returned text excludes
                // them, so it ends with the last header line.
                if (c >= 4 && buf[c - 4] == 13 && buf[c - 3] == 10 && buf[c - 2] == 13 && buf[c - 1] == 10)
                    return Encoding.ASCII.GetString(buf.ToArray(), 0, c - 4);
            }
            return null;
        }

        static void HttpError(NetworkStream cs, string status)
        {
            // A zero length and Connection: close let the client finish the response at once;
            // Serve then closes the socket because no upstream was returned.
            Socks5Upstream.WriteBytes(cs, Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        }

        TcpClient OpenUpstream(ProxyNode node, string host, int port, out byte rep)
        {
            string err;
            TcpClient up = Socks5Upstream.Connect(node, host, port, UpstreamTimeoutMs, out rep, out err);
            // Only failures are logged. The callers turn a null into a SOCKS reply code or a 502.
            if (up == null) OnLog("连接 " + host + ":" + port + " 失败：" + err);
            return up;
        }

        void Relay(TcpClient client, TcpClient up)
        {
            // Download runs on a new thread while this thread uploads. Join waits for both, so
            // Serve does not close sockets mid-transfer.
            Thread down = new Thread(delegate() { Pump(up, client, false); }) { IsBackground = true };
            down.Start();
            Pump(client, up, true);
            down.Join();
        }

        /// <summary>
        /// Copies one direction until its end, then half-closes the other side; an error closes
        /// both, which also ends the opposite direction.
        /// </summary>
        void Pump(TcpClient from, TcpClient to, bool upload)
        {
            byte[] buf = new byte[16384];
            try
            {
                NetworkStream src = from.GetStream();
                NetworkStream dst = to.GetStream();
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    dst.Write(buf, 0, n);
                    // The counters add bytes written: TotalUp counts client-to-node traffic and
                    // TotalDown node-to-client traffic since the last Start.
                    if (upload) Interlocked.Add(ref _up, n);
                    else Interlocked.Add(ref _down, n);
                }
                // The half-close passes the end of stream on, while the other direction can still
                // deliver replies.
                to.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
                try { from.Close(); } catch (Exception) { }
                try { to.Close(); } catch (Exception) { }
            }
        }
    }
}
