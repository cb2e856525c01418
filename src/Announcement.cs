/*
 * Holds one announcement from the server. FromJson fills each field from the matching key of a
 * parsed object, so a missing key gives an empty string or false instead of an error.
 */
using System;

namespace BRIVIREX
{
    sealed class Announcement
    {
        public String Title = "";
        public String Content = "";
        public String Level = "";
        public bool Pinned;
        public String PublishedAt = "";

        public static Announcement FromJson(object o)
        {
            Announcement a = new Announcement();
            a.Title = Json.Str(o, "title", "");
            a.Content = Json.Str(o, "content", "");
            a.Level = Json.Str(o, "level", "");
            a.Pinned = Json.Bool(o, "pinned", false);
            a.PublishedAt = Json.Str(o, "published_at", "");
            return a;
        }
    }
}
