using System.Collections.Generic;
using PeldeBex.Core;

namespace PeldeBex.Baggi
{
    /// <summary>
    /// Per-hook fault handling shared by everything Baggi wraps: report once and let the game do its job.
    /// </summary>
    internal static class Faults
    {
        /// <summary>
        /// Keyed by hook for the whole session, so a hook warns only once, even after Worked clears
        /// its streak.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        private static readonly Dictionary<string, int> InARow = new Dictionary<string, int>();

        internal static void Once(string hook, string message)
        {
            if (Warned.Add(hook))
                Log.Warning(message);
        }

        /// <summary>Counts a failure in a row; at the limit the hook is off for the session.</summary>
        internal static bool Failed(string hook, string message, int limit = 5)
        {
            // A new hook starts at 0. With the default limit of 5, the fifth failure in a row
            // returns true.
            InARow.TryGetValue(hook, out int n);
            InARow[hook] = ++n;
            Once(hook, message);
            if (n < limit)
                return false;
            Log.Warning(hook + " failed " + limit + " times in a row and is off for this session.");
            return true;
        }

        internal static void Worked(string hook)
        {
            // A success ends the streak, so only failures in a row count toward the limit.
            if (InARow.Count > 0)
                InARow.Remove(hook);
        }
    }
}
