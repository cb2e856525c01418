/*
 * Wraps JavaScriptSerializer for parsing and writing, and provides typed getters that read one key
 * from a parsed object. Each getter goes through Get, which yields null when the object is not a
 * dictionary or lacks the key. Callers therefore pass a default and never handle missing data
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace BRIVIREX
{
    /// <summary>
    /// JSON helpers over the framework's JavaScriptSerializer: objects come back as
    /// Dictionary&lt;string, object&gt; and arrays as object[].
    /// </summary>
    static class Json
    {
        public static object Parse(string text)
        {
            return new JavaScriptSerializer().DeserializeObject(text);
        }

        public static string Write(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        public static Dictionary<string, object> AsDict(object o)
        {
            return o as Dictionary<string, object>;
        }

        static object Get(object o, string key)
        {
            Dictionary<string, object> d = AsDict(o);
            object v;
            if (d == null || !d.TryGetValue(key, out v)) return null;
            return v;
        }

        public static List<object> List(object o, string key)
        {
            object[] arr = Get(o, key) as object[];
            return arr == null ? new List<object>() : new List<object>(arr);
        }

        public static string Str(object o, string key, string def)
        {
            object v = Get(o, key);
            // Non-string values are converted with the invariant culture, so the number 1.5 reads
            // as "1.5" and true reads as "True".
            return v == null ? def : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static int Int32(object o, string key, int def)
        {
            object v = Get(o, key);
            // Numbers and numeric strings convert. A value that cannot be parsed or does not fit,
            // such as "abc" or 3000000000, returns def instead of throwing.
            try { return v == null ? def : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return def; }
        }

        public static bool Bool(object o, string key, bool def)
        {
            object v = Get(o, key);
            // Only a real JSON boolean counts; the string "true" or the number 1 gives def.
            return v is bool ? (bool)v : def;
        }
    }
}
