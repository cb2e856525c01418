/*
 * Integration tests that drive ApiClient against the account server run by the shared Hosts
 * fixture. They check that login yields a token and a user, and that session calls return the
 * payload shapes the main form reads. They also check that a bad token or a closed port surface as
 * exceptions carrying the server's or the client's message. Each test builds its own ApiClient
 * from the fixture's ServerUrl. LoggedIn logs in and copies the returned token onto the client
 * before any session call.
 */
using System;
using Xunit;

namespace BRIVIREX.Tests
{
    /// <summary>
    /// Putting the class in the "hosts" collection means every class there shares one Hosts
    /// instance, and xUnit does not run these classes in parallel with each other.
    /// </summary>
    [Collection("hosts")]
    public class ApiClientTests
    {
        readonly Hosts _hosts;
        public ApiClientTests(Hosts hosts) { _hosts = hosts; }

        ApiClient LoggedIn()
        {
            ApiClient api = new ApiClient(_hosts.ServerUrl);
            object t = api.Login("demo", "demo123", "device-1");
            // Assigning Token from the login reply is what lets the later session calls in
            // SessionCallsReturnWhatTheFormReads pass authorization.
            api.Token = Json.Str(t, "token", "");
            return api;
        }

        [Fact]
        public void LoginGivesTokenAndUserAndWrongPasswordFailsWithServerMessage()
        {
            ApiClient api = new ApiClient(_hosts.ServerUrl);
            object t = api.Login("demo", "demo123", "device-1");
            Assert.True(Json.Str(t, "token", "").Length >= 16);
            Assert.NotEqual("", Json.Str(t, "expires_at", ""));
            UserInfo u = UserInfo.FromJson(Json.AsDict(t)["user"]);
            Assert.Equal("demo", u.Username);
            Assert.Equal(1, u.Level);

            Exception ex = Assert.ThrowsAny<Exception>(() => api.Login("demo", "wrong", "device-1"));
            Assert.Equal("账号或密码错误", ex.Message);
        }

        [Fact]
        public void SessionCallsReturnWhatTheFormReads()
        {
            ApiClient api = LoggedIn();

            object boot = api.Bootstrap(AppConst.VersionCode);
            Assert.Equal("demo", UserInfo.FromJson(Json.AsDict(boot)["user"]).Username);
            // Index 3 is the fourth node. The assertions expect it to be a VMess node that the
            // client marks as unsupported, and bootstrap is expected to list four nodes in total.
            ProxyNode vmess = ProxyNode.FromJson(Json.List(api.Nodes(), "nodes")[3]);
            Assert.Equal("VMess", vmess.ProtocolLabel);
            Assert.False(vmess.Supported);
            Assert.Equal(4, Json.List(boot, "nodes").Count);

            var news = Json.List(api.Announcements(2), "announcements");
            Assert.Equal(2, news.Count);
            Assert.True(Announcement.FromJson(news[0]).Pinned);

            object latest = Json.AsDict(api.VersionCheck(AppConst.VersionCode))["latest"];
            Assert.True(Json.Int32(latest, "version_code", 0) > AppConst.VersionCode);

            // Heartbeat(0, 0) reads the current upload counter without adding to it. The second
            // call can then be checked as before plus 1000: for example, 5000 before must give
            // 6000 after.
            long before = Convert.ToInt64(Json.AsDict(api.Heartbeat(0, 0))["traffic_up"]);
            object after = api.Heartbeat(1000, 2000);
            Assert.Equal(before + 1000, Convert.ToInt64(Json.AsDict(after)["traffic_up"]));
        }

        [Fact]
        public void BadTokenAndUnreachableServerAreRefused()
        {
            ApiClient api = new ApiClient(_hosts.ServerUrl);
            api.Token = "not-a-token";
            Exception ex = Assert.ThrowsAny<Exception>(() => api.Bootstrap(AppConst.VersionCode));
            Assert.Contains("令牌无效", ex.Message);

            // FreePort returns a port whose listener has already been stopped, so the connection
            // is refused and the client's connect-failure message prefix is expected.
            ApiClient dead = new ApiClient("http://127.0.0.1:" + Hosts.FreePort() + "/api");
            ex = Assert.ThrowsAny<Exception>(() => dead.Nodes());
            Assert.StartsWith("无法连接服务器", ex.Message);
        }
    }
}
