using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PelveVik
{
    // Logging for the TOTP and directory code; it writes where NorriZo.MiteTiaHelper's log goes.
    internal static class TOTPHelper
    {
        private static readonly string[] secretNames = { "password", "pass", "pwd", "key", "secret", "pin", "token" };

        public static void WriteLog(string line, string caller = null)
        {
            NorriZo.MiteTiaHelper.WriteLog(line, caller);
        }

        public static void LogAdError(Exception ex, string where)
        {
            WriteLog("AD error: " + ex.GetType().Name + ": " + ex.Message, where);
        }

        public static void LogAdTime(Stopwatch sw, string where)
        {
            WriteLog("AD time: " + sw.ElapsedMilliseconds + " ms", where);
        }

        // A secret as it may appear in a log: its length only.
        public static string LogSecret(string value)
        {
            return string.IsNullOrEmpty(value) ? "<empty>" : "<secret:" + value.Length + ">";
        }

        public static string LogPresent(string value)
        {
            return string.IsNullOrEmpty(value) ? "absent" : "present";
        }

        public static string LogDict(Dictionary<string, string> d)
        {
            if (d == null) return "<null>";
            return "{" + string.Join(", ", d.Select(kv => kv.Key + "=" +
                (secretNames.Any(n => kv.Key.ToLower().Contains(n)) ? LogSecret(kv.Value) : kv.Value))) + "}";
        }
    }
}
