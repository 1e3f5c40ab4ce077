using System;
using System.Collections.Generic;
using HarmonyLib;
using PeldeBex.Core;

namespace PeldeBex.Baggi.Patches
{
    /// <summary>
    /// Where the game's storage meets the slots: putting gear on and taking it off, bag room, a drop
    /// on a cell, the save, the load and the tombstone. Each hook acts only on the local player's
    /// bag, only while slots are on, and only when the bag fits the layout.
    /// </summary>
    internal static class StoragePatches
    {
        public static readonly Type[] All =
        {
            typeof(Equip),
            typeof(Unequip),
            typeof(BagRoom),
            typeof(DropOnCell),
            typeof(Save),
            typeof(Load),
            typeof(Grave)
        };

        /// <summary>For the next save only: the placement throws after this many items. -1 is off.</summary>
        internal static int ThrowInSaveAfter = -1;

        private static bool Ours(Inventory inv)
        {
            return Slots.On && Slots.IsLocal(inv) && Slots.Fits(inv);
        }

        /// <summary>A worn gear piece goes to its gear slot.</summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        internal static class Equip
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                try
                {
                    Inventory inv = __instance.GetInventory();
                    if (!__result || item == null || !Ours(inv))
                        return;
                    List<IPlaced> items = Slots.Wrap(inv);
                    foreach (IPlaced placed in items)
                        if (((ItemRef)placed).Data == item && SlotRules.PlaceEquipped(items, placed))
                            Slots.Changed(inv);
                }
                catch (Exception e)
                {
                    Faults.Once("equip", "Moving a worn piece to its slot failed; it stays where it is. " + e.Message);
                }
            }
        }

        /// <summary>A piece taken off leaves its gear slot for the first free bag cell, or stays when the bag is full.</summary>
        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        internal static class Unequip
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                try
                {
                    Inventory inv = __instance.GetInventory();
                    if (item == null || !Ours(inv) || !inv.ContainsItem(item))
                        return;
                    List<IPlaced> items = Slots.Wrap(inv);
                    foreach (IPlaced placed in items)
                        if (((ItemRef)placed).Data == item && SlotRules.AfterUnequip(items, placed, inv.GetWidth(), inv.GetHeight()))
                            Slots.Changed(inv);
                }
                catch (Exception e)
                {
                    Faults.Once("unequip", "Moving a piece out of its slot failed; it stays in the slot. " + e.Message);
                }
            }
        }

        /// <summary>Only items inside the grid take bag room, so slot items leave every cell free.</summary>
        [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
        internal static class BagRoom
        {
            /// <summary>Switched off once counting has failed too often in a row.</summary>
            private static bool _off;

            private static void Postfix(Inventory __instance, ref bool __result)
            {
                if (_off)
                    return;
                try
                {
                    if (!Ours(__instance))
                        return;
                    __result = Slots.InGridCount(__instance) < __instance.GetWidth() * __instance.GetHeight();
                    Faults.Worked("Bag room");
                }
                catch (Exception e)
                {
                    // The game's own count stands.
                    _off = Faults.Failed("Bag room", "Counting bag room failed; slot items count as taking room. " + e.Message);
                }
            }
        }

        /// <summary>A stack carried out of a slot of the local bag and dropped on a cell.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        internal static class DropOnCell
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
            {
                try
                {
                    Player player = Player.m_localPlayer;
                    ItemDrop.ItemData drag = __instance.m_dragItem;
                    if (player == null || __instance.m_dragGo == null || drag == null)
                        return true;
                    Inventory bag = player.GetInventory();
                    if (__instance.m_dragInventory != bag || !Ours(bag) || !Slots.IsAtSlot(drag) || !bag.ContainsItem(drag))
                        return true;
                    // The result says whether the game's own drop goes ahead.
                    return SlotDrops.FromSlotToGrid(__instance, player, drag, __instance.m_dragAmount, grid.GetInventory(), item, pos);
                }
                catch (Exception e)
                {
                    Faults.Once("drop on a cell", "Dropping a slot item on a cell failed; the drop did what the game does. " + e.Message);
                    return true;
                }
            }
        }

        /// <summary>
        /// Before the character is written, slot items move into free bag cells with their slot tag;
        /// after the write, and also when it throws, they go back.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Save")]
        internal static class Save
        {
            private static void Prefix(Player __instance, out List<PlacementUndo> __state)
            {
                __state = null;
                // Read and cleared at once, so it counts for this save only.
                int throwAfter = ThrowInSaveAfter;
                ThrowInSaveAfter = -1;
                Inventory inv = __instance.GetInventory();
                if (!Ours(inv))
                    return;
                var undo = new List<PlacementUndo>();
                try
                {
                    int waiting = SlotRules.PlaceForSave(Slots.Wrap(inv), inv.GetWidth(), inv.GetHeight(), undo, throwAfter);
                    if (waiting > 0)
                        Log.Warning(waiting + " slot item(s) found no free bag cell for the save and are saved in their slots.");
                    __state = undo;
                }
                catch (Exception e)
                {
                    // The bag is put back before the game writes it, so the save holds it as it was.
                    SlotRules.Undo(undo);
                    Log.Error("Placing slot items for the save failed; the bag is saved as it was. " + e.Message);
                }
            }

            private static Exception Finalizer(Exception __exception, List<PlacementUndo> __state)
            {
                try { SlotRules.Undo(__state); }
                catch (Exception e) { Log.Error("Putting slot items back after the save failed. " + e.Message); }
                return __exception;
            }
        }

        /// <summary>Tagged items go back into their slots once the character is loaded.</summary>
        [HarmonyPatch(typeof(Player), "Load")]
        internal static class Load
        {
            private static void Postfix(Player __instance)
            {
                try
                {
                    Inventory inv = __instance.GetInventory();
                    if (!Ours(inv))
                        return;
                    List<IPlaced> items = Slots.Wrap(inv);
                    int restored = SlotRules.RestoreFromTags(items, out int unknown);
                    Log.Info("Loaded: " + restored + " item(s) back in their slots"
                        + (unknown > 0 ? "; " + unknown + " carry a slot tag this version does not know and stay in the bag." : "."));
                    int repairs = SlotRules.RepairCollisions(items, inv.GetWidth(), inv.GetHeight());
                    if (repairs > 0)
                        Log.Warning(repairs + " item(s) shared a cell with another and moved to a free one.");
                    Slots.Changed(inv);
                }
                catch (Exception e)
                {
                    Faults.Once("load", "Putting slot items back after loading failed; they stay in the bag. " + e.Message);
                }
            }
        }

        /// <summary>The tombstone takes the slot items too; its grid grows the rows they need.</summary>
        [HarmonyPatch(typeof(Inventory), "MoveInventoryToGrave")]
        internal static class Grave
        {
            private static void Postfix(Inventory __instance, Inventory original)
            {
                try
                {
                    if (!Ours(original))
                        return;
                    int rows = SlotRules.CompactGrave(Slots.Wrap(__instance), __instance.GetWidth(), __instance.GetHeight());
                    Traverse.Create(__instance).Field("m_height").SetValue(rows);
                    Slots.Changed(__instance);
                }
                catch (Exception e)
                {
                    Faults.Once("grave", "Laying out the tombstone failed; slot items may sit below its grid. " + e.Message);
                }
            }
        }
    }

    /// <summary>The game's Place stacks leaves the locked items of the bag it empties where they are.</summary>
    internal static class StackLockPatch
    {
        [HarmonyPatch(typeof(Inventory), "StackAll")]
        internal static class SkipLocked
        {
            private static void Prefix(Inventory fromInventory, out List<ItemDrop.ItemData> __state)
            {
                __state = null;
                if (!Plugin.Active || !Plugin.Cfg.GuardPlaceStacks.Value || fromInventory == null)
                    return;
                try
                {
                    // Kept out of the list while the game moves stacks, and put back after.
                    __state = fromInventory.m_inventory.FindAll(i => LockData.IsLocked(i.m_customData));
                    foreach (ItemDrop.ItemData item in __state)
                        fromInventory.m_inventory.Remove(item);
                }
                catch (Exception e)
                {
                    Faults.Once("Place stacks guard", "Keeping locked items out of Place stacks failed; the button did what the game does. " + e.Message);
                }
            }

            private static Exception Finalizer(Exception __exception, Inventory fromInventory, List<ItemDrop.ItemData> __state)
            {
                if (__state != null)
                    foreach (ItemDrop.ItemData item in __state)
                        if (!fromInventory.m_inventory.Contains(item))
                            fromInventory.m_inventory.Add(item);
                return __exception;
            }
        }
    }
}
