/*
 * Describes one proxy node as sent by the server and adds display helpers. FromJson maps server
 * keys onto fields, defaulting protocol to socks5 and numbers to 0. LatencyMs is not read from
 * JSON, so it stays 0, the value for untested, until it is measured.
 */
using System;

namespace BRIVIREX
{
    sealed class ProxyNode
    {
        public int Id;
        public String Name = "";
        public String Region = "";
        public String Protocol = "";
        public String Host = "";
        public int Port;
        // SOCKS5 用户名密码认证（RFC 1929），为空表示节点无需认证
        public String Username = "";
        public String Password = "";
        public int LoadPercent;
        // 测速结果，毫秒；0 表示未测，负数表示超时
        public int LatencyMs;
        public bool Exclusive;
        public bool IsVip;

        public String ProtocolLabel
        {
            get
            {
                // Known protocol names get their usual capitalisation and anything else is
                // upper-cased, so "abc" shows as "ABC" and an empty protocol as "".
                switch (Protocol.ToLowerInvariant())
                {
                    case "socks5": return "SOCKS5";
                    case "vmess": return "VMess";
                    case "vless": return "VLESS";
                    case "trojan": return "Trojan";
                    default: return Protocol.ToUpperInvariant();
                }
            }
        }

        /// <summary>
        /// Only SOCKS5 is native; the other protocols need an Xray core.
        /// </summary>
        public bool Supported
        {
            // Case is ignored, so "SOCKS5" and "Socks5" both count.
            get { return string.Equals(Protocol, "socks5", StringComparison.OrdinalIgnoreCase); }
        }

        public static ProxyNode FromJson(object o)
        {
            ProxyNode n = new ProxyNode();
            n.Id = Json.Int32(o, "id", 0);
            n.Name = Json.Str(o, "name", "");
            n.Region = Json.Str(o, "region", "");
            n.Protocol = Json.Str(o, "protocol", "socks5");
            n.Host = Json.Str(o, "host", "");
            n.Port = Json.Int32(o, "port", 0);
            n.Username = Json.Str(o, "username", "");
            n.Password = Json.Str(o, "password", "");
            n.LoadPercent = Json.Int32(o, "load", 0);
            n.Exclusive = Json.Bool(o, "exclusive", false);
            n.IsVip = Json.Bool(o, "vip", false);
            return n;
        }
    }
}
