using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Baggi
{
    /// <summary>
    /// Sorting for the player's bag and for the container that is open: by
    /// category, then name, then quality and stack, into the free squares in
    /// reading order. Fixed items stay where they are.
    /// </summary>
    internal static class Sorting
    {
        // Set once a sort has changed a grid.
        internal static bool LastSortChanged;

        /// <summary>The player's bag, leaving its top row alone.</summary>
        public static void SortBag()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // A firstRow of 1 keeps the top row of the bag out of the sort.
            Sort(player.GetInventory(), 1, player);
        }

        /// <summary>
        /// Sorts the container that is open. Every row is the container's.
        /// </summary>
        public static void SortContainer()
        {
            InventoryGui gui = InventoryGui.instance;
            Container open = gui == null ? null : gui.m_currentContainer;
            if (open == null) return;
            // Only the owner of a valid network view may sort, and only while the container is in
            // use.
            if (open.m_nview == null || !open.m_nview.IsValid() || !open.m_nview.IsOwner() || !open.IsInUse())
            {
                // Somebody else has it open, or it is not ours to change.
                Slots.Tell("$msg_inuse");
                return;
            }
            // A firstRow of 0 makes every row of the container sortable.
            Sort(open.GetInventory(), 0, Player.m_localPlayer);
        }

        /// <summary>
        /// Everything movable, in category order, from <paramref name="firstRow"/>
        /// on. Locked and equipped items stay. Fails rather than losing anything
        /// when it cannot place the lot or the counts would not add up, so the
        /// grid is never left half laid out. Returns whether the grid was changed.
        /// </summary>
        public static bool Sort(Inventory inv, int firstRow, Player player)
        {
            if (inv == null) return false;
            // This is a snapshot, and each Id is an index into it. The indices stay valid while
            // merged items are removed from the live list below.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            List<SortEntry> entries = new List<SortEntry>();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // The localized name is used when a localizer exists, and the raw shared name
                // otherwise. Only the sort order depends on it.
                string name = Localization.instance != null
                    ? Localization.instance.Localize(item.m_shared.m_name)
                    : item.m_shared.m_name;
                // Fixed covers locked items, the item's own equipped flag, and whatever the player
                // reports as equipped.
                entries.Add(new SortEntry
                {
                    Id = i,
                    TypeOrder = SortPlanner.TypeOrder(item.m_shared.m_itemType.ToString()),
                    Name = name,
                    Kind = item.m_shared.m_name,
                    Quality = item.m_quality,
                    WorldLevel = item.m_worldLevel,
                    Cheated = item.m_cheated,
                    Stack = item.m_stack,
                    MaxStack = item.m_shared.m_maxStackSize,
                    X = item.m_gridPos.x,
                    Y = item.m_gridPos.y,
                    Fixed = LockData.IsLocked(item.m_customData) || item.m_equipped || (player != null && player.IsItemEquiped(item)),
                });
            }
            List<SortResult> result = SortPlanner.Plan(entries, inv.GetWidth(), inv.GetHeight(), firstRow);
            if (result == null)
            {
                Log.Warning("Sort found no room to place everything; nothing moved.");
                return false;
            }

            // Prove the shares handed out add up before any stack is touched.
            Dictionary<string, int> before = new Dictionary<string, int>();
            Dictionary<string, int> after = new Dictionary<string, int>();
            // Both sides use every entry, fixed ones included, because Plan returns a result for
            // each. A kind whose total differs, or that has no result, stops the sort before any
            // item changes. Stacks of 30 and 20 planned as 50 and 0 both total 50.
            foreach (SortEntry e in entries) Add(before, Key(e), e.Stack);
            foreach (SortResult r in result) Add(after, Key(entries[r.Id]), r.Stack);
            foreach (KeyValuePair<string, int> pair in before)
            {
                int kept;
                if (!after.TryGetValue(pair.Key, out kept) || kept != pair.Value)
                {
                    Log.Error("Sort plan would change the count of " + pair.Key + "; nothing moved.");
                    return false;
                }
            }

            // Changes are applied only after both checks, so a failed plan leaves the grid
            // untouched.
            foreach (SortResult r in result)
            {
                ItemDrop.ItemData item = items[r.Id];
                if (r.Removed)
                {
                    // Merged into another stack; nothing may be dropped to the ground.
                    inv.m_inventory.Remove(item);
                    continue;
                }
                item.m_stack = r.Stack;
                item.m_gridPos = new Vector2i(r.X, r.Y);
            }
            Slots.Changed(inv);
            // The flag is only ever set here, on a change; nothing in this class clears it.
            LastSortChanged = true;
            return true;
        }

        // What makes two stacks the same thing for the count check.
        private static string Key(SortEntry e)
        {
            // These are the same four fields as the planner's merge key, so a merge can never
            // shift count between keys.
            return e.Kind + "/" + e.Quality + "/" + e.WorldLevel + "/" + e.Cheated;
        }

        private static void Add(Dictionary<string, int> d, string k, int n)
        {
            int current;
            d.TryGetValue(k, out current);
            d[k] = current + n;
        }
    }
}
