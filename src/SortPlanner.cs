using System;
using System.Collections.Generic;

namespace PeldeBex.Baggi
{
    /// <summary>
    /// One item as the sort sees it: what it is, and where and how it sits now.
    /// </summary>
    public sealed class SortEntry
    {
        public int Id;
        /// <summary>The item type's place in the sort order; smaller comes first.</summary>
        public int TypeOrder;
        public string Name = "";
        /// <summary>The item's shared name, which identifies what it is.</summary>
        public string Kind = "";
        public int Quality = 1;
        public int WorldLevel;
        /// <summary>Part of what keeps two stacks from merging.</summary>
        public bool Cheated;
        public int Stack = 1;
        public int MaxStack = 1;
        public int X;
        public int Y;
        /// <summary>Equipped or locked by the player. Stays where it is.</summary>
        public bool Fixed;
    }

    public sealed class SortResult
    {
        public int Id;
        /// <summary>The stack this item holds afterwards; zero means it was merged into another and no longer exists.</summary>
        public int Stack;
        public int X;
        public int Y;

        public bool Removed
        {
            get { return Stack == 0; }
        }
    }

    /// <summary>
    /// Where everything goes when the button means "tidy this up".
    ///
    /// Items are ordered by type, then name, then higher quality and bigger
    /// stacks first. Stacks of the same thing are poured together so they take
    /// as few squares as they can, then everything fills the free squares in
    /// reading order.
    ///
    /// Totals are conserved exactly, and merging never crosses kind, quality,
    /// world level or the cheated flag.
    /// </summary>
    public static class SortPlanner
    {
        /// <summary>
        /// The item types in sort order. Any other type comes last.
        /// </summary>
        public static readonly string[] TypeOrderNames =
        {
            "OneHandedWeapon",
            "TwoHandedWeapon",
            "TwoHandedWeaponLeft",
            "Bow",
            "Torch",
            "Shield",
            "Tool",
            "Helmet",
            "Chest",
            "Legs",
            "Shoulder",
            "Utility",
            "Trinket",
            "Ammo",
            "AmmoNonEquipable",
            "Consumable",
            "Material",
            "Trophy",
            "Fish",
            "Misc",
            "Customization",
            "Attach_Atgeir",
        };

        public static int TypeOrder(string itemTypeName)
        {
            int i = Array.IndexOf(TypeOrderNames, itemTypeName);
            // Unknown names get the array length, 22, which sorts them after every listed type.
            return i < 0 ? TypeOrderNames.Length : i;
        }

        /// <summary>
        /// Plans a full re-order.
        ///
        /// Fixed items, items outside the grid and items above
        /// <paramref name="firstRow"/> stay where they are. Returns null when
        /// there are not enough free squares for everything else.
        /// </summary>
        public static List<SortResult> Plan(IList<SortEntry> entries, int width, int height, int firstRow)
        {
            if (entries == null) throw new ArgumentNullException("entries");

            List<SortResult> results = new List<SortResult>();
            // The array is indexed [x, y], and only kept items inside the grid reserve a square.
            bool[,] reserved = new bool[width, height];
            List<SortEntry> movable = new List<SortEntry>();

            foreach (SortEntry e in entries)
            {
                bool inGrid = e.X >= 0 && e.Y >= 0 && e.X < width && e.Y < height;
                // Fixed items, items off the grid and rows above firstRow keep their place and
                // their own stack.
                if (e.Fixed || !inGrid || e.Y < firstRow)
                {
                    results.Add(new SortResult { Id = e.Id, Stack = e.Stack, X = e.X, Y = e.Y });
                    if (inGrid) reserved[e.X, e.Y] = true;
                    continue;
                }
                movable.Add(e);
            }

            // Category, then name, then higher quality and bigger stacks first.
            movable.Sort(Compare);

            // Merge first, over the whole pile, so one stack can collect every
            // pile of the same thing in the grid.
            Dictionary<int, int> share = new Dictionary<int, int>();
            Dictionary<string, List<SortEntry>> groups = new Dictionary<string, List<SortEntry>>();
            List<string> groupOrder = new List<string>();
            foreach (SortEntry e in movable)
            {
                // Items that cannot stack are never merged and keep their own count.
                if (e.MaxStack <= 1) continue;
                string k = MergeKey(e);
                List<SortEntry> g;
                if (!groups.TryGetValue(k, out g))
                {
                    g = new List<SortEntry>();
                    groups[k] = g;
                    groupOrder.Add(k);
                }
                g.Add(e);
            }
            foreach (string k in groupOrder)
            {
                List<SortEntry> g = groups[k];
                int total = 0;
                foreach (SortEntry e in g) total += e.Stack;

                // The cap comes from the first item in the group. Shares fill in sort order,
                // biggest stack first. With cap 50, stacks of 40, 30 and 20 get 50, 40 and 0, and
                // the zero one is merged away.
                int cap = g[0].MaxStack;
                foreach (SortEntry e in g)
                {
                    int taken = Math.Min(cap, total);
                    share[e.Id] = taken;
                    total -= taken;
                }
                // Stacks that were already over the limit keep the surplus on
                // the last one rather than losing it.
                if (total > 0)
                {
                    // With cap 50, stacks of 60 and 60 get shares of 50 and 50. The 20 left over
                    // goes on the last, giving 50 and 70.
                    share[g[g.Count - 1].Id] += total;
                }
            }

            // The free squares, in reading order from the first sortable row.
            List<int[]> free = new List<int[]>();
            for (int row = firstRow; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    if (!reserved[col, row])
                    {
                        free.Add(new[] { col, row });
                    }
                }
            }

            int next = 0;
            foreach (SortEntry e in movable)
            {
                int take;
                if (!share.TryGetValue(e.Id, out take)) take = e.Stack;
                // A zero share keeps its old position, and the caller removes the item.
                if (take == 0)
                {
                    results.Add(new SortResult { Id = e.Id, Stack = 0, X = e.X, Y = e.Y });
                    continue;
                }
                // Returning null discards the partial list. Nothing has been changed, so the
                // caller leaves the grid as it is.
                if (next >= free.Count) return null; // nowhere to put what is left
                int[] cell = free[next++];
                results.Add(new SortResult { Id = e.Id, Stack = take, X = cell[0], Y = cell[1] });
            }

            return results;
        }

        private static string MergeKey(SortEntry e)
        {
            // These are the same fields as the count key in Sorting, joined with a
            // control-character separator.
            return e.Kind + "\u0001" + e.Quality + "\u0001" + e.WorldLevel + "\u0001" + (e.Cheated ? 1 : 0);
        }

        private static int Compare(SortEntry a, SortEntry b)
        {
            int c = a.TypeOrder.CompareTo(b.TypeOrder);
            if (c != 0) return c;
            // Names compare case-insensitively. Kind then separates different things that share a
            // display name.
            c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            c = string.CompareOrdinal(a.Kind, b.Kind);
            if (c != 0) return c;
            // Quality and stack sort descending. Position and then Id make the order total, since
            // List.Sort is not stable.
            c = b.Quality.CompareTo(a.Quality);
            if (c != 0) return c;
            c = b.Stack.CompareTo(a.Stack);
            if (c != 0) return c;
            c = a.Y.CompareTo(b.Y);
            if (c != 0) return c;
            c = a.X.CompareTo(b.X);
            if (c != 0) return c;
            return a.Id.CompareTo(b.Id);
        }
    }
}
