namespace PeldeBex.Baggi
{
    using UnityEngine;

    /// <summary>Which drags the slot panel opens, and what happens to each one that lands on a slot.</summary>
    internal static class SlotDrops
    {
        /// <summary>Whether a drag of this amount onto that item would swap the two rather than stack them.</summary>
        public static bool WouldSwap(ItemDrop.ItemData drag, int amount, ItemDrop.ItemData occupant)
        {
            // There is no swap with no occupant, onto itself, or for only part of a stack.
            if (occupant == null || occupant == drag || amount != drag.m_stack) return false;

            // World level is not compared here, unlike SameStack.
            return occupant.m_shared.m_name != drag.m_shared.m_name
                || (drag.m_shared.m_maxQuality > 1 && occupant.m_quality != drag.m_quality)
                || occupant.m_shared.m_maxStackSize == 1;
        }

        private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return a.m_shared.m_name == b.m_shared.m_name
                && a.m_quality == b.m_quality
                && a.m_worldLevel == b.m_worldLevel
                && a.m_shared.m_maxStackSize > 1;
        }

        private static void End(InventoryGui gui)
        {
            // Clears the held drag.
            gui.SetupDragItem(null, null, 1);
        }

        /// <summary>
        /// Splits part of a stack into a new item at the given cell of the inventory. The clone
        /// carries the original's world level.
        /// </summary>
        public static ItemDrop.ItemData Split(Inventory inv, ItemDrop.ItemData item, int amount, int x, int y)
        {
            // amount must be from 1 to stack minus 1; a whole stack moves the item itself.
            if (amount <= 0 || amount >= item.m_stack) throw new System.ArgumentException("A split needs a part of the stack.");

            var part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            // The split-off part never starts out equipped.
            part.m_equipped = false;
            item.m_stack -= amount;
            // Added straight to the list at the given cell. The callers then call Slots.Changed.
            inv.m_inventory.Add(part);
            return part;
        }

        private static void TakeOff(Player player, ItemDrop.ItemData item)
        {
            // Any queued equip action is cleared before the item comes off.
            if (!player.IsItemEquiped(item)) return;
            player.RemoveEquipAction(item);
            player.UnequipItem(item, false);
        }

        /// <summary>
        /// A drag dropped on a grid cell. Returns true when the game's own drop should go ahead,
        /// and false when the drop was handled or refused here.
        /// </summary>
        public static bool FromSlotToGrid(InventoryGui gui, Player player, ItemDrop.ItemData drag, int amount,
            Inventory target, ItemDrop.ItemData occupant, Vector2i pos)
        {
            Inventory bag = player.GetInventory();
            Slot slot = Slots.SlotOf(drag);

            // An out-of-range amount means the whole stack. Example: 0 of a 20 stack moves 20.
            if (amount <= 0 || amount > drag.m_stack) amount = drag.m_stack;

            if (target == bag)
            {
                if (occupant == drag)
                {
                    End(gui);
                    return false;
                }

                if (occupant == null)
                {
                    TakeOff(player, drag);
                    // If the item is no longer in the bag after coming off, the drop ends here.
                    if (!bag.ContainsItem(drag)) { End(gui); return false; }

                    if (amount >= drag.m_stack) drag.m_gridPos = pos;
                    else Split(bag, drag, amount, pos.x, pos.y);

                    Slots.Changed(bag);
                    End(gui);
                    return false;
                }

                // Dropped on another piece for the same gear slot: put that one on instead.
                if (SlotLayout.IsGear(slot) && Slots.GearSlotOf(occupant) == slot && player.IsItemEquiped(drag))
                {
                    if (!player.EquipItem(occupant, false)) Slots.Tell("You can't put that on now");
                    End(gui);
                    return false;
                }

                // Not a swap, so the game's own drop handles stacking or placing.
                if (!WouldSwap(drag, amount, occupant)) return true;

                // Quick-slot items trade cells with the occupant. Gear slots refuse the swap
                // below.
                if (SlotLayout.IsQuick(slot))
                {
                    Vector2i dragPos = drag.m_gridPos;
                    drag.m_gridPos = occupant.m_gridPos;
                    occupant.m_gridPos = dragPos;
                    Slots.Changed(bag);
                    End(gui);
                    return false;
                }

                Slots.Tell("Put it on an empty cell");
                // End is not called, so the item stays held.
                return false;
            }

            // A swap from a slot cell into another inventory is refused, as it is in the bag,
            // before anything comes off.
            if (Slots.IsAtSlot(drag) && WouldSwap(drag, amount, occupant))
            {
                Slots.Tell("Put it on an empty cell");
                return false;
            }

            TakeOff(player, drag);
            return true;
        }

        /// <summary>
        /// A drag dropped on one of the slots: gear is put on, and a quick slot is filled, stacked
        /// onto or swapped with.
        /// </summary>
        public static void DropOnSlot(InventoryGui gui, Player player, Slot slot)
        {
            var drag = gui.m_dragItem;
            if (drag == null || player == null) return;

            Inventory bag = player.GetInventory();
            int amount = gui.m_dragAmount;
            if (amount <= 0 || amount > drag.m_stack) amount = drag.m_stack;

            // Only items dragged from the player's own bag go into slots.
            if (gui.m_dragInventory != bag || !bag.ContainsItem(drag))
            {
                Slots.Tell("Move it to your bag first");
                return;
            }

            Slot came = Slots.SlotOf(drag);
            // Dropping on its own slot just ends the drag.
            if (came == slot) { End(gui); return; }

            if (SlotLayout.IsGear(slot))
            {
                // A gear slot only takes items of its own kind.
                if (Slots.GearSlotOf(drag) != slot)
                {
                    Slots.Tell("That does not go there");
                    return;
                }

                if (player.IsItemEquiped(drag))
                {
                    // Already on, just brought to its slot.
                    var placedItems = Slots.Wrap(bag);
                    // Slots.Changed runs only when PlaceEquipped reports that the worn piece was
                    // placed.
                    foreach (var placed in placedItems)
                        if (((ItemRef)placed).Data == drag && SlotRules.PlaceEquipped(placedItems, placed))
                            Slots.Changed(bag);
                }
                else if (!player.EquipItem(drag))
                {
                    Slots.Tell("You can't put that on now");
                    return;
                }

                End(gui);
                return;
            }

            int sx = SlotLayout.X(slot), sy = SlotLayout.Y(slot);
            var occupant = Slots.ItemIn(bag, slot);

            if (occupant == null)
            {
                // Gear moving into a quick slot comes off first.
                if (SlotLayout.IsGear(came)) TakeOff(player, drag);

                if (amount >= drag.m_stack) drag.m_gridPos = new Vector2i(sx, sy);
                else Split(bag, drag, amount, sx, sy);
            }
            else if (SameStack(occupant, drag))
            {
                // The move is capped at the free room. Example: 45 of 50 and 10 dragged moves 5
                // and leaves 5.
                int move = System.Math.Min(amount, occupant.m_shared.m_maxStackSize - occupant.m_stack);
                if (move <= 0) { Slots.Tell("That stack is full"); return; }

                occupant.m_stack += move;
                drag.m_stack -= move;
                // An emptied stack is removed from the bag.
                if (drag.m_stack <= 0) bag.RemoveItem(drag);
            }
            else
            {
                // A swap takes the whole stack, and gear has to come off first.
                if (amount < drag.m_stack) { Slots.Tell("Drop the whole stack to swap"); return; }
                if (SlotLayout.IsGear(came)) { Slots.Tell("Take it off first"); return; }

                // The two items trade cells.
                Vector2i dragPos = drag.m_gridPos;
                drag.m_gridPos = new Vector2i(sx, sy);
                occupant.m_gridPos = dragPos;
            }

            Slots.Changed(bag);
            End(gui);
        }

        /// <summary>
        /// Moves an item to the open container, taking it off first, or drops it when no
        /// container is open.
        /// </summary>
        public static void QuickMove(InventoryGui gui, Player player, ItemDrop.ItemData item)
        {
            Inventory main = player.GetInventory();
            // Quest items and items not in the bag are ignored.
            if (item == null || !main.ContainsItem(item) || item.m_shared.m_questItem) return;

            Container current = gui.m_currentContainer;
            if (current == null)
            {
                // With no container open, the whole stack is dropped.
                player.DropItem(main, item, item.m_stack);
                return;
            }

            // Worn items come off before they move to the container.
            TakeOff(player, item);
            current.GetInventory().MoveItemToThis(main, item);
        }
    }
}
