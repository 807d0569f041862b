// Stand-in for the host application's small helpers that the parts call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class StringHelper
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates) =>
            candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
    }

    public static class IOHelper
    {
        /// <summary>Retries an action that fails with an IOException (a file still being written).</summary>
        public static void PerformIOActionWithRetry(Action action, int attempts = 5)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class UriParserHelper
    {
        /// <summary>An absolute URI, or null when the text is not one.</summary>
        public static Uri TryParse(string text) =>
            Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri) ? uri : null;
    }
}
