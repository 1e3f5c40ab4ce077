/*
 * Lets the pure placement rules work on a live game inventory. ItemRef adapts one game item to
 * IPlaced. Its position, equipped flag, gear slot and slot tag are read from the item data, and
 * the position and tag are written straight back to it. Slots wraps every item of an inventory in
 * a fresh list and hands that list to SlotRules for counting, finding free cells and releasing
 * slots. Moves therefore land in the inventory itself, and Release calls Changed afterwards so the
 * inventory is told about them.
 */
using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Baggi
{
    /// <summary>
    /// Wraps a real <see cref="ItemDrop.ItemData"/> so the pure placement rules do
    /// not need a game reference.
    /// </summary>
    internal sealed class ItemRef : IPlaced
    {
        public readonly ItemDrop.ItemData Data;

        public ItemRef(ItemDrop.ItemData data)
        {
            Data = data;
        }

        public int X
        {
            get { return Data.m_gridPos.x; }
            // Assigns a whole new position that keeps the current y, so X and Y can be set one
            // after the other.
            set { Data.m_gridPos = new Vector2i(value, Data.m_gridPos.y); }
        }

        public int Y
        {
            get { return Data.m_gridPos.y; }
            set { Data.m_gridPos = new Vector2i(Data.m_gridPos.x, value); }
        }

        public bool Equipped
        {
            get { return Data.m_equipped; }
        }

        public Slot GearSlot
        {
            get { return Slots.GearSlotOf(Data); }
        }

        public string SlotTag
        {
            get
            {
                string value;
                // A missing dictionary and a missing key both read as null, which the rules treat
                // as an untagged item.
                if (Data.m_customData == null || !Data.m_customData.TryGetValue(Names.SlotTagKey, out value))
                {
                    return null;
                }
                return value;
            }
            set
            {
                // The dictionary is created on the first write. A null value removes the key, so
                // an untagged item carries no entry at all.
                if (Data.m_customData == null)
                {
                    Data.m_customData = new Dictionary<string, string>();
                }
                if (value == null) Data.m_customData.Remove(Names.SlotTagKey);
                else Data.m_customData[Names.SlotTagKey] = value;
            }
        }
    }

    /// <summary>
    /// The Unity-side face of the slot layout: the few lines that touch the
    /// inventory. Everything that decides *what* happens lives in
    /// <see cref="SlotLayout"/> and <see cref="SlotRules"/>.
    /// </summary>
    internal static class Slots
    {
        public static bool On
        {
            get { return Plugin.Active && Plugin.StorageOn; }
        }

        public static Slot GearSlotOf(ItemDrop.ItemData item)
        {
            // The item type's name decides the slot.
            if (item != null && item.m_shared != null)
            {
                // The item type's enum name is passed to SlotLayout as text. A null item or
                // missing shared data gives Slot.None.
                return SlotLayout.GearSlotFor(item.m_shared.m_itemType.ToString());
            }
            return Slot.None;
        }

        public static bool IsAtSlot(ItemDrop.ItemData item)
        {
            return item != null && SlotLayout.IsSlotPosition(item.m_gridPos.x, item.m_gridPos.y);
        }

        public static Slot SlotOf(ItemDrop.ItemData item)
        {
            return item == null ? Slot.None : SlotLayout.At(item.m_gridPos.x, item.m_gridPos.y);
        }

        /// <summary>
        /// The bag is at least six wide and no more than nine high.
        /// </summary>
        public static bool Fits(Inventory inv)
        {
            // A null inventory never fits.
            return inv != null && inv.GetWidth() >= SlotLayout.MinWidth && inv.GetHeight() <= 9;
        }

        public static List<IPlaced> Wrap(Inventory inv)
        {
            // The list is rebuilt on each call. Each ItemRef holds the live item data, so a move
            // made on the list is a move in the inventory.
            List<IPlaced> list = new List<IPlaced>();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                list.Add(new ItemRef(item));
            }
            return list;
        }

        /// <summary>The item in a given slot, whether or not it is equipped.</summary>
        public static ItemDrop.ItemData ItemIn(Inventory inv, Slot slot)
        {
            if (inv == null || slot == Slot.None) return null;
            int x = SlotLayout.X(slot), y = SlotLayout.Y(slot);
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Returns the first item on the slot's cell if several share it.
                if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
            }
            return null;
        }

        public static Inventory LocalInventory
        {
            get { return Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory(); }
        }

        public static bool IsLocal(Inventory inv)
        {
            // The check compares references, and it is false when there is no local player.
            return inv != null && inv == LocalInventory;
        }

        public static int FreeCells(Inventory inv)
        {
            return SlotRules.FreeCells(Wrap(inv), inv.GetWidth(), inv.GetHeight());
        }

        /// <summary>Items actually sitting inside the grid.</summary>
        public static int InGridCount(Inventory inv)
        {
            int n = 0;
            int w = inv.GetWidth(), h = inv.GetHeight();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Only positions inside the width and height count, so items parked off the grid
                // are left out of this total.
                if (item.m_gridPos.x >= 0 && item.m_gridPos.y >= 0 && item.m_gridPos.x < w && item.m_gridPos.y < h)
                {
                    n++;
                }
            }
            return n;
        }

        public static void Changed(Inventory inv)
        {
            // A failed change notice is logged as a warning rather than thrown, so a caller that
            // has already moved items still finishes.
            try { inv.Changed(false, false); }
            catch (System.Exception e) { Log.Warning("Inventory change notice failed: " + e.Message); }
        }

        /// <summary>The first free cell; bottom rows first when asked.</summary>
        public static Cell FreeCell(Inventory inv, bool bottomFirst = false)
        {
            return SlotRules.FindFree(Wrap(inv), inv.GetWidth(), inv.GetHeight(), bottomFirst);
        }

        public static void Tell(string text)
        {
            Player player = Player.m_localPlayer;
            // Without a local player the message is dropped.
            if (player != null) player.Message(MessageHud.MessageType.Center, text);
        }

        public static int Release(Inventory inv)
        {
            if (inv == null) return 0;
            // The return value is how many slot occupants stayed put for lack of a free cell. A
            // null inventory reports zero and sends no change notice.
            int left = SlotRules.ReleaseAll(Wrap(inv), inv.GetWidth(), inv.GetHeight());
            Changed(inv);
            return left;
        }
    }
}
