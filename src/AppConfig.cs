/*
 * Loads and saves the user's settings as one JSON file under the roaming application data folder.
 * It also manages a per-user Run registry entry for starting at logon. Load starts from the field
 * defaults, overlays whatever the file provides, and swallows any read or parse error, so a
 * damaged file yields defaults. The token goes through Protect on Save and Unprotect on Load, so
 * it is held in plain form only in memory. A device id is generated once and persisted the first
 * time it is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BRIVIREX
{
    /// <summary>
    /// Settings kept as JSON in %APPDATA%\BRIVIREX\config.json. The token is written only as
    /// "DPAPI:" + base64 of ProtectedData (CurrentUser).
    /// </summary>
    sealed class AppConfig
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunValue = "BRIVIREX";
        const string TokenPrefix = "DPAPI:";

        public String ServerUrl = "https://www.brivirex.example/proxy/api";
        public String Username = "";
        public String Token = "";
        public String TokenExpire = "";
        public String DeviceId = "";
        public int LocalPort = 10808;
        public bool AutoSystemProxy = true;
        public bool MinimizeToTray;
        public bool Failover = true;
        public int SelectedNodeId;

        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIVIREX", "config.json"); }
        }

        public static AppConfig Load()
        {
            AppConfig c = new AppConfig();
            try
            {
                if (File.Exists(FilePath))
                {
                    // Keys absent from the file keep the fallbacks passed here: the field defaults
                    // for URL, port and flags, empty for username, token fields and device id, and
                    // 0 for the selected node.
                    object o = Json.Parse(File.ReadAllText(FilePath, Encoding.UTF8));
                    c.ServerUrl = Json.Str(o, "server_url", c.ServerUrl);
                    c.Username = Json.Str(o, "username", "");
                    c.Token = Unprotect(Json.Str(o, "token", ""));
                    c.TokenExpire = Json.Str(o, "token_expire", "");
                    c.DeviceId = Json.Str(o, "device_id", "");
                    c.LocalPort = Json.Int32(o, "local_port", c.LocalPort);
                    c.AutoSystemProxy = Json.Bool(o, "auto_system_proxy", c.AutoSystemProxy);
                    c.MinimizeToTray = Json.Bool(o, "minimize_to_tray", c.MinimizeToTray);
                    c.Failover = Json.Bool(o, "failover", c.Failover);
                    c.SelectedNodeId = Json.Int32(o, "selected_node_id", 0);
                }
            }
            catch (Exception) { }
            // An empty id gets a new 32-hex-digit GUID, whether the file is missing, lacks the key
            // or failed to parse. The id is saved at once so later loads reuse it; if that save
            // fails, the next load generates another id.
            if (c.DeviceId == "")
            {
                c.DeviceId = Guid.NewGuid().ToString("N");
                try { c.Save(); } catch (Exception) { }
            }
            return c;
        }

        public void Save()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["server_url"] = ServerUrl;
            d["username"] = Username;
            d["token"] = Protect(Token);
            d["token_expire"] = TokenExpire;
            d["device_id"] = DeviceId;
            d["local_port"] = LocalPort;
            d["auto_system_proxy"] = AutoSystemProxy;
            d["minimize_to_tray"] = MinimizeToTray;
            d["failover"] = Failover;
            d["selected_node_id"] = SelectedNodeId;
            // The folder is created on first save. Save catches nothing, so IO and DPAPI errors
            // reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Json.Write(d), Encoding.UTF8);
        }

        static string Protect(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            // CurrentUser scope ties the ciphertext to this Windows account, so a config copied to
            // another account loads with an empty token.
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
            return TokenPrefix + Convert.ToBase64String(enc);
        }

        /// <summary>
        /// A token that is not in the "DPAPI:" form or can't be decrypted loads as empty.
        /// </summary>
        static string Unprotect(string stored)
        {
            if (!stored.StartsWith(TokenPrefix, StringComparison.Ordinal)) return "";
            try
            {
                byte[] enc = Convert.FromBase64String(stored.Substring(TokenPrefix.Length));
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser));
            }
            catch (Exception) { return ""; }
        }

        public static bool IsAutoStart()
        {
            // True only when the Run value exists; its content is not compared with the current
            // executable path.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                return k != null && k.GetValue(RunValue) != null;
        }

        public static void SetAutoStart(bool on)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // Quoting keeps a path with spaces intact. Turning off deletes the value and does
                // not throw when it is already absent.
                if (on) k.SetValue(RunValue, "\"" + Application.ExecutablePath + "\"");
                else k.DeleteValue(RunValue, false);
            }
        }
    }
}
