using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>
    /// Patch classes that stand or fall together under one harmony id.
    /// </summary>
    public sealed class PatchGroup
    {
        public readonly string Name;

        /// <summary>True only when every patch class of the group went on.</summary>
        public bool Applied { get; private set; }

        private PatchGroup(string name)
        {
            Name = name;
        }

        /// <summary>
        /// All or none: on the first failure everything this group had patched is taken off
        /// again, and the group reports not applied.
        /// </summary>
        public static PatchGroup Apply(ModInfo mod, string name, IEnumerable<Type> patchTypes)
        {
            var group = new PatchGroup(name);
            var harmony = new Harmony(mod.HarmonyId(name));
            try
            {
                foreach (Type type in patchTypes)
                    harmony.CreateClassProcessor(type).Patch();
                group.Applied = true;
            }
            catch (Exception e)
            {
                try { harmony.UnpatchAll(harmony.Id); }
                catch (Exception undo) { Log.Error("Could not take back the patches of " + name + ": " + undo.Message); }
                Log.Error("Could not apply " + name + ", so it is off: " + e.Message);
            }
            return group;
        }
    }
}
