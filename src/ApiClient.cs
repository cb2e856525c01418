/*
 * Talks to the account server for login, the node list, startup data, announcements, version
 * checks and traffic heartbeats. Each public method packs its arguments into a dictionary and
 * hands it to Call. Call serializes the dictionary, posts it, and reads the reply even from an
 * HTTP error status. It then parses the reply and returns only its data member. When Token is
 * non-empty it is sent as a bearer header on every call, and the calls need no set order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace BRIVIREX
{
    /// <summary>
    /// Client of the BRIVIREX account server. Every call is a JSON POST to baseUrl/name that
    /// carries the app key, the version and the token when there is one; the reply is
    /// {"code": 0, "msg": "...", "data": {...}}, and a non-zero code throws with the server's msg.
    /// </summary>
    sealed class ApiClient
    {
        readonly String _baseUrl;
        public String Token = "";
        public String SignSecret = "";

        public ApiClient(String baseUrl)
        {
            // Trimming the trailing slash keeps baseUrl + "/" + name in Call from producing a
            // double slash; a null base becomes an empty prefix.
            _baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        }

        public object Login(String user, String pass, String deviceId)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["username"] = user;
            args["password"] = pass;
            args["device_id"] = deviceId;
            return Call("login", args);
        }

        public object Nodes()
        {
            return Call("nodes", new Dictionary<string, object>());
        }

        public object Bootstrap(int versionCode)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["version_code"] = versionCode;
            return Call("bootstrap", args);
        }

        public object Announcements(int count)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["count"] = count;
            return Call("announcements", args);
        }

        public object VersionCheck(int versionCode)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["version_code"] = versionCode;
            return Call("version", args);
        }

        public object Heartbeat(long up, long down)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["up"] = up;
            args["down"] = down;
            return Call("heartbeat", args);
        }

        object Call(string name, Dictionary<string, object> args)
        {
            string text;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_baseUrl + "/" + name);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // The 15-second timeout covers the request; a timeout arrives as a WebException
                // with no Response, which is rethrown and then wrapped below.
                req.Timeout = 15000;
                req.Headers["X-App-Key"] = AppConst.AppKey;
                req.Headers["X-App-Version"] = AppConst.VersionName;
                if (!string.IsNullOrEmpty(Token)) req.Headers["Authorization"] = "Bearer " + Token;
                byte[] body = Encoding.UTF8.GetBytes(Json.Write(args));
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                try
                {
                    using (WebResponse resp = req.GetResponse()) text = ReadAll(resp);
                }
                catch (WebException ex)
                {
                    // A refusal still carries the server's JSON reply with its message.
                    if (ex.Response == null) throw;
                    text = ReadAll(ex.Response);
                }
            }
            catch (Exception ex)
            {
                // Every transport failure, including the rethrow above, becomes one exception made
                // of a fixed prefix and the original message. Server-level errors are raised after
                // this try, so they are not wrapped.
                throw new Exception("无法连接服务器：" + ex.Message);
            }
            object reply;
            try { reply = Json.Parse(text); }
            catch (Exception) { throw new Exception("服务器返回的数据无法解析"); }
            // A missing or non-numeric code counts as -1 and fails. For example
            // {"code":3,"msg":"x"} throws with "x", and {"code":0} with no data returns null.
            if (Json.Int32(reply, "code", -1) != 0)
                throw new Exception(Json.Str(reply, "msg", "服务器拒绝了请求"));
            // AsDict is null for an array or scalar reply, but such a reply already failed the
            // code check above, so d is non-null here.
            Dictionary<string, object> d = Json.AsDict(reply);
            return d.ContainsKey("data") ? d["data"] : null;
        }

        static string ReadAll(WebResponse resp)
        {
            // The body is always decoded as UTF-8, whatever charset the response headers name.
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }
    }
}
