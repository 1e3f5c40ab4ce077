using System.Collections.Generic;

namespace PeldeBex.Baggi
{
    /// <summary>
    /// What a locked item looks like in its CustomData.
    /// </summary>
    public static class LockData
    {
        public static bool IsLocked(IDictionary<string, string> customData)
        {
            // The key's presence alone means locked; the value is not read.
            return customData != null && customData.ContainsKey(Names.LockKey);
        }

        /// <summary>Flips the lock and says what it is now. A value that is present but is not the marker is left alone and stays locked.</summary>
        public static bool Toggle(IDictionary<string, string> customData)
        {
            // There is nothing to change in a null dictionary, so it reports unlocked.
            if (customData == null) return false;
            if (customData.TryGetValue(Names.LockKey, out var v))
            {
                // A value this mod did not write is kept and reported as still locked, so Toggle
                // never deletes it.
                if (v != Names.LockedValue) return true;
                customData.Remove(Names.LockKey);
                return false;
            }
            customData[Names.LockKey] = Names.LockedValue;
            return true;
        }

        /// <summary>True when the key is present with a value other than the marker.</summary>
        public static bool HasUnknownValue(IDictionary<string, string> customData)
        {
            return customData != null
                && customData.TryGetValue(Names.LockKey, out var v)
                && v != Names.LockedValue;
        }
    }
}
