using System;
using TMPro;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Baggi
{
    internal static partial class SlotPanel
    {
        /// <summary>
        /// Drops a carried item on the slot, or acts on the slot's item: lock toggle, then Shift
        /// split, then Control quick-move, else picking up the whole stack. Any exception is logged
        /// and ends the click.
        /// </summary>
        private static void OnLeft(Slot slot)
        {
            try
            {
                InventoryGui gui = InventoryGui.instance;
                Player player = Player.m_localPlayer;
                // No clicks while teleporting.
                if (gui == null || player == null || player.IsTeleporting()) return;

                Inventory inv = player.GetInventory();

                // Putting something down is a plain left click, like on any other cell.
                if (gui.m_dragGo != null)
                {
                    // Modifier keys are not read while carrying, so Shift or Control change
                    // nothing about a drop.
                    SlotDrops.DropOnSlot(gui, player, slot);
                    return;
                }

                ItemDrop.ItemData item = Slots.ItemIn(inv, slot);
                // Empty slot and nothing carried: nothing to do.
                if (item == null) return;

                // The lock modifier toggles the item's lock.
                if (Locks.ModifierHeld()) { Locks.Toggle(item); return; }

                // A vanilla grid's Shift split and Control quick-move, here too.
                if (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift))
                {
                    // A single item with Shift held falls through and is picked up whole.
                    if (item.m_stack > 1) { gui.ShowSplitDialog(item, inv); return; }
                }
                else if (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl))
                {
                    SlotDrops.QuickMove(gui, player, item);
                    return;
                }

                // Otherwise the whole stack is picked up, as the game's own grids do.
                gui.SetupDragItem(item, inv, item.m_stack);
            }
            catch (Exception e) { Log.Error("Slot click failed; nothing moved. " + e); }
        }

        /// <summary>
        /// Uses the slot's item. It does nothing for an empty slot or without a local player, and
        /// errors are logged, not thrown.
        /// </summary>
        private static void OnRight(Slot slot)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) return;
                Inventory inv = player.GetInventory();
                ItemDrop.ItemData item = Slots.ItemIn(inv, slot);
                // Same route as the element controller's own right click on a grid cell.
                if (item != null) player.UseItem(inv, item, true);
            }
            catch (Exception e) { Log.Error("Slot use failed. " + e); }
        }
    }
}
