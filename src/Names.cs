using System.Collections.Generic;
using PeldeBex.Core;

namespace PeldeBex.Baggi
{
    /// <summary>
    /// The names Baggi owns: the CustomData keys and the harmony groups.
    /// </summary>
    internal static class Names
    {
        /// <summary>The mod's GUID.</summary>
        public const string Guid = "com.garletor.peldebex.baggi";

        /// <summary>The CustomData key a locked item carries.</summary>
        public const string LockKey = Guid + ".lock";

        /// <summary>The CustomData key that records which slot an item sits in.</summary>
        public const string SlotTagKey = Guid + ".slot";

        /// <summary>The value stored under LockKey. Only the key's presence means locked; any value counts.</summary>
        public const string LockedValue = "1";

        /// <summary>
        /// Each group name goes through mod.HarmonyId, so changing a name changes the id that group
        /// patches under.
        /// </summary>
        public const string StorageGroup = "gear slot storage";
        public const string PanelGroup = "the slot panel";
        public const string LocksGroup = "item locking";
        public const string StackLocksGroup = "the Place stacks guard";

        /// <summary>Every group's harmony id.</summary>
        public static IEnumerable<string> All(ModInfo mod)
        {
            // One id per group, in this order. A new group must be added here too, or it is left
            // out.
            yield return mod.HarmonyId(StorageGroup);
            yield return mod.HarmonyId(PanelGroup);
            yield return mod.HarmonyId(LocksGroup);
            yield return mod.HarmonyId(StackLocksGroup);
        }
    }
}
