using System;

namespace BRIVIREX
{
    sealed class UserInfo
    {
        public String Username = "";
        public int Level;

        /// <summary>
        /// A missing user object gives an empty UserInfo, never null.
        /// </summary>
        public static UserInfo FromJson(object o)
        {
            UserInfo u = new UserInfo();
            u.Username = Json.Str(o, "username", "");
            u.Level = Json.Int32(o, "level", 0);
            return u;
        }
    }
}
