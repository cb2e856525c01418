/*
 * Checks that Socks5Upstream.Ping returns at least 1 and a null error for the fixture's node. It
 * must return -1 with a reason for a wrong password or for a port with no listener.
 */
using Xunit;

namespace BRIVIREX.Tests
{
    [Collection("hosts")]
    public class Socks5Tests
    {
        [Fact]
        public void PingMeasuresGoodNodeAndSaysWhyOthersFail()
        {
            string err;
            Assert.True(Socks5Upstream.Ping(Hosts.Node(Hosts.NodePort, "node-pass"), 4000, out err) >= 1);
            Assert.Null(err);

            Assert.Equal(-1, Socks5Upstream.Ping(Hosts.Node(Hosts.NodePort, "wrong"), 4000, out err));
            Assert.Contains("认证失败", err);

            Assert.Equal(-1, Socks5Upstream.Ping(Hosts.Node(Hosts.FreePort(), "node-pass"), 4000, out err));
            Assert.Equal("节点拒绝连接", err);
        }
    }
}
