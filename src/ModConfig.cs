/*
 * Binds the mod's settings to a BepInEx ConfigFile under the General, Keys, Locks and Display
 * sections and keeps each ConfigEntry in a public field for the rest of the mod to read. Each Bind
 * call gives the section, key, default value and the description players see. A default applies
 * only when the file holds no value for that key yet. All binding happens in the constructor, so
 * every entry is ready once an instance exists.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PeldeBex.Baggi
{
    /// <summary>
    /// The mod's config.
    /// </summary>
    internal sealed class ModConfig
    {
        /// <summary>
        /// Kept so code holding this object can still reach the underlying file.
        /// </summary>
        public readonly ConfigFile File;
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<bool> DebugLogging;
        public ConfigEntry<string> ConflictingPlugins;
        public ConfigEntry<KeyCode> QuickSlot1;
        public ConfigEntry<KeyCode> QuickSlot2;
        public ConfigEntry<KeyCode> QuickSlot3;
        public ConfigEntry<KeyCode> LockModifier;
        public ConfigEntry<bool> ShowQuickSlotBar;
        public ConfigEntry<float> PanelOffsetX;
        public ConfigEntry<float> PanelOffsetY;
        public ConfigEntry<bool> GuardPlaceStacks;

        public ModConfig(ConfigFile file)
        {
            File = file;
            Enabled = file.Bind("General", "Enabled", true,
                "Master switch. When false Baggi is off; one small patch stays so anything left in a slot comes back into the bag when you spawn. Needs a restart.");
            DebugLogging = file.Bind("General", "DebugLogging", false, "Write detailed lines to the BepInEx log.");
            // Stored as one string; this class does no splitting on commas.
            ConflictingPlugins = file.Bind("General", "ConflictingPlugins",
                "randyknapp.mods.equipmentandquickslots,Azumatt.AzuExtendedPlayerInventory,aedenthorn.ExtendedPlayerInventory,shudnal.ExtraSlots,com.bruce.valheim.comfyquickslots,randyknapp.mods.auga",
                "Comma-separated BepInEx GUIDs of other mods that change the inventory. If one is loaded, Baggi turns itself off.");

            QuickSlot1 = file.Bind("Keys", "QuickSlot1", KeyCode.Alpha9, "Uses the item in the first quick slot, like a hotbar key. KeyCode.None turns the key off.");
            QuickSlot2 = file.Bind("Keys", "QuickSlot2", KeyCode.Alpha0, "Uses the item in the second quick slot.");
            QuickSlot3 = file.Bind("Keys", "QuickSlot3", KeyCode.Minus, "Uses the item in the third quick slot.");
            // Locks.ModifierHeld reads this entry: None always reads as not held, and with LeftAlt
            // chosen the right alt key counts too.
            LockModifier = file.Bind("Keys", "LockModifier", KeyCode.LeftAlt, "Hold this and left-click an item in your bag to lock or unlock it. A locked item is left alone by Sort and by bulk actions; you can still move, use, or drop it by hand. KeyCode.None turns locking by click off.");
            GuardPlaceStacks = file.Bind("Locks", "GuardPlaceStacks", true,
                "When true, the game's Place stacks button leaves your locked items in your bag. When false, the button works exactly as in the game. Nothing else about the button changes.");
            ShowQuickSlotBar = file.Bind("Display", "ShowQuickSlotBar", true, "Show the three quick slots next to the hotbar.");
            PanelOffsetX = file.Bind("Display", "PanelOffsetX", 0f, "Moves the slot panel right (positive) or left (negative) from where Baggi puts it, in the game's UI units. It always stays on screen.");
            PanelOffsetY = file.Bind("Display", "PanelOffsetY", 0f, "Moves the slot panel up (positive) or down (negative) from where Baggi puts it, in the game's UI units. It always stays on screen.");
        }
    }
}
