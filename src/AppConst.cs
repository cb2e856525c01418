/*
 * Holds compile-time constants: the app key plus version name and number.
 */
using System;

namespace BRIVIREX
{
    internal static class AppConst
    {
        public const String AppKey = "YOUR_APP_KEY";

        public const String VersionName = "1.0.2"; //版本名

        public const Int32 VersionCode = 3; //版本号
    }
}
