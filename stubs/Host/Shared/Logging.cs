// Stand-in for the host application's log: lines go to standard error.
using System;

namespace Oblatix.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string format, params object[] args) => Write("INFO", Format(format, args));

        public static void WriteError(Exception ex) => Write("ERROR", ex.ToString());

        public static void WriteError(string message, Exception ex) => Write("ERROR", message + ": " + ex);

        public static void WriteError(string format, params object[] args) => Write("ERROR", Format(format, args));

        private static string Format(string format, object[] args) => args.Length == 0 ? format : string.Format(format, args);

        private static void Write(string level, string text) => Console.Error.WriteLine($"[{level}] {text}");
    }
}
