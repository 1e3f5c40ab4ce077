using System;
using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Baggi
{
    /// <summary>
    /// One piece of bookkeeping: the item that was moved, and the cell and tag
    /// it has to go back to.
    /// </summary>
    public sealed class PlacementUndo
    {
        public IPlaced Item;
        public int X;
        public int Y;
        public string Tag;
    }

    /// <summary>A grid cell.</summary>
    public sealed class Cell
    {
        public int X, Y;
        public Cell(int x, int y) { X = x; Y = y; }
    }

    /// <summary>
    /// The rules that sit on top of the grid: what a gear slot holds, where a
    /// thing goes when it has to go somewhere, and what is left over.
    /// </summary>
    public static class SlotRules
    {
        /// <summary>
        /// Linear scan. When two items share a cell, the first one in list order wins, and null
        /// means the cell is empty. Coordinates are not bounds-checked, so off-grid positions can
        /// be looked up too.
        /// </summary>
        public static IPlaced At(IList<IPlaced> items, int x, int y)
        {
            foreach (IPlaced item in items)
            {
                if (item.X == x && item.Y == y)
                {
                    return item;
                }
            }
            return null;
        }

        public static IPlaced At(IList<IPlaced> items, Slot slot)
        {
            return At(items, SlotLayout.X(slot), SlotLayout.Y(slot));
        }

        /// <summary>Does the item fit inside the actual bag?</summary>
        public static bool InGrid(IPlaced i, int width, int height)
        {
            return i.X >= 0 && i.Y >= 0 && i.X < width && i.Y < height;
        }

        /// <summary>
        /// How many free spots the bag has. Shared placements count once.
        /// </summary>
        public static int FreeCells(IList<IPlaced> items, int width, int height)
        {
            int taken = 0;
            HashSet<int> counted = new HashSet<int>();
            foreach (IPlaced item in items)
            {
                if (!InGrid(item, width, height)) continue;
                // Cells are keyed row-major as Y * width + X; with width 8, (3, 2) is 19. Items
                // outside the grid were skipped above, so each key is unique.
                if (counted.Add(item.Y * width + item.X))
                {
                    taken++;
                }
            }
            return width * height - taken;
        }

        public static int CountInSlots(IList<IPlaced> items)
        {
            int n = 0;
            foreach (IPlaced item in items)
            {
                if (SlotLayout.IsSlotPosition(item.X, item.Y))
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// The first free cell. Bottom row first when asked, with the top row
        /// last.
        /// </summary>
        public static Cell FindFree(IList<IPlaced> items, int width, int height,
                                    bool bottomFirst, ICollection<int> alsoTaken = null)
        {
            // This uses the same row-major key as FreeCells. Entries in alsoTaken must use it too,
            // which lets a caller reserve cells no item holds yet.
            HashSet<int> taken = new HashSet<int>();
            foreach (IPlaced item in items)
            {
                if (InGrid(item, width, height)) taken.Add(item.Y * width + item.X);
            }
            if (alsoTaken != null)
            {
                foreach (int c in alsoTaken) taken.Add(c);
            }

            if (bottomFirst)
            {
                // Rows run from the bottom up to row 1. Row 0 is tried only after every other row
                // is full.
                for (int row = height - 1; row >= 1; row--)
                {
                    for (int col = 0; col < width; col++)
                    {
                        if (!taken.Contains(row * width + col))
                        {
                            return new Cell(col, row);
                        }
                    }
                }
                // Row 0's key is just the column. The height check keeps a zero-height grid from
                // reporting row 0 as free.
                for (int col = 0; col < width && height > 0; col++)
                {
                    if (!taken.Contains(col))
                    {
                        return new Cell(col, 0);
                    }
                }
                return null;
            }

            // This is plain reading order. It returns null when every cell is taken.
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    if (!taken.Contains(row * width + col))
                    {
                        return new Cell(col, row);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Puts an equipped item into its gear slot. If something unequipped is
        /// in that spot, the two swap.
        /// </summary>
        public static bool PlaceEquipped(IList<IPlaced> items, IPlaced item)
        {
            Slot slot = item.GearSlot;
            // False means nothing moved. That happens when there is no gear slot, the item is not
            // worn, it is already in place, or the slot holds another worn item.
            if (slot == Slot.None || !item.Equipped)
            {
                return false;
            }
            int x = SlotLayout.X(slot), y = SlotLayout.Y(slot);
            if (item.X == x && item.Y == y)
            {
                return false;
            }

            IPlaced occupant = At(items, x, y);
            if (occupant != null && occupant.Equipped)
            {
                // Two equipped items cannot sit in the same slot.
                return false;
            }

            // The occupant takes the item's old position before the item's own X and Y are
            // overwritten. In the reverse order that position would be lost.
            if (occupant != null)
            {
                // The other one drops into the item's old place.
                occupant.X = item.X;
                occupant.Y = item.Y;
            }
            item.X = x;
            item.Y = y;
            return true;
        }

        /// <summary>
        /// What to do when something comes off: a worn item stays where it is;
        /// an unworn one sitting on a gear slot moves to the first free cell.
        /// Returns whether it moved.
        /// </summary>
        public static bool AfterUnequip(IList<IPlaced> items, IPlaced item, int width, int height)
        {
            // Only an unworn item that sits on a gear position is moved. Anything else reports
            // false and stays put.
            if (item.Equipped)
            {
                return false;
            }
            if (!SlotLayout.IsGear(SlotLayout.At(item.X, item.Y)))
            {
                return false;
            }

            // The search runs top-down. With a full bag the item stays on the slot and false comes
            // back.
            Cell free = FindFree(items, width, height, false);
            if (free == null)
            {
                return false;
            }
            item.X = free.X;
            item.Y = free.Y;
            return true;
        }

        /// <summary>
        /// Two items on one square are not allowed. Every duplicate moves to a
        /// free cell. Returns the number of repairs.
        /// </summary>
        public static int RepairCollisions(IList<IPlaced> items, int width, int height)
        {
            HashSet<long> seen = new HashSet<long>();
            int repairs = 0;
            foreach (IPlaced item in items)
            {
                // Y fills the high 32 bits. X is cast to uint so a negative X does not sign-extend
                // over Y; (2, 3) becomes 0x0000000300000002.
                long key = ((long)item.Y << 32) | (uint)item.X;
                if (!seen.Add(key))
                {
                    // The first item at a position keeps it and each later one moves. With the
                    // grid full, rows from 12 on are used. Positions change but the list does not,
                    // so the foreach stays valid.
                    Cell free = FindFree(items, width, height, false) ?? FindFreeBelow(items, width, 12);
                    item.X = free.X;
                    item.Y = free.Y;
                    seen.Add(((long)item.Y << 32) | (uint)item.X);
                    repairs++;
                }
            }
            return repairs;
        }

        private static Cell FindFreeBelow(IList<IPlaced> items, int width, int firstRow)
        {
            // This scans rows firstRow to 254 with At, so each cell costs a pass over the list. It
            // throws when all of them are taken.
            for (int row = firstRow; row < 255; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    if (At(items, col, row) == null)
                    {
                        return new Cell(col, row);
                    }
                }
            }
            throw new InvalidOperationException("No free position at all.");
        }

        /// <summary>
        /// Moves every item in a slot to a free cell, bottom rows first, for the
        /// save. Each moved item is tagged with its slot, and where it was is
        /// recorded so it can be undone. Returns how many items found no free
        /// cell and stayed in their slot.
        /// </summary>
        public static int PlaceForSave(IList<IPlaced> items, int width, int height,
                                       List<PlacementUndo> undo, int throwAfter = -1)
        {
            int waiting = 0;
            int done = 0;
            foreach (Slot slot in SlotLayout.All)
            {
                IPlaced occupant = At(items, slot);
                if (occupant == null) continue;

                // The search is bottom rows first, so moved items fill the lower rows and row 0 is
                // used last.
                Cell spot = FindFree(items, width, height, true);
                // The entry holds the old position and old tag. It is added before anything
                // changes, so a throw further on still leaves it for Undo.
                undo.Add(new PlacementUndo
                {
                    Item = occupant,
                    X = occupant.X,
                    Y = occupant.Y,
                    Tag = occupant.SlotTag,
                });

                if (spot == null)
                {
                    // Nowhere to put it; it stays in the slot.
                    undo.RemoveAt(undo.Count - 1);
                    waiting++;
                    continue;
                }

                occupant.X = spot.X;
                occupant.Y = spot.Y;
                // The tag travels with the save, so the slot can be restored on load.
                occupant.SlotTag = SlotLayout.TagValue(slot);
                done++;
                // A throwAfter below zero turns the hook off. A value of 2 throws right after the
                // second move, leaving two entries in undo.
                if (throwAfter >= 0 && done >= throwAfter)
                {
                    // Thrown in the middle of it, for the test that proves the
                    // bag comes out the way it went in.
                    throw new InvalidOperationException("Test hook: thrown during the save placement.");
                }
            }
            return waiting;
        }

        /// <summary>Puts everything back where it was.</summary>
        public static void Undo(List<PlacementUndo> undo)
        {
            if (undo == null) return;
            // Entries are replayed in reverse, so if one item was recorded twice, its earliest
            // state is the one left. Clearing the list makes a second call do nothing.
            for (int i = undo.Count - 1; i >= 0; i--)
            {
                PlacementUndo u = undo[i];
                u.Item.X = u.X;
                u.Item.Y = u.Y;
                u.Item.SlotTag = u.Tag;
            }
            undo.Clear();
        }

        /// <summary>
        /// The counterpart to <see cref="PlaceForSave"/>: every item tagged with
        /// a slot goes back into it, unless it is gear that belongs in another
        /// slot or the slot is already taken. The tag is cleared either way.
        /// Returns how many went back; <paramref name="unknown"/> counts tags
        /// this build does not know.
        /// </summary>
        public static int RestoreFromTags(IList<IPlaced> items, out int unknown)
        {
            unknown = 0;
            int restored = 0;
            foreach (IPlaced item in items)
            {
                string tag = item.SlotTag;
                // No tag means the item was not moved for the save.
                if (tag == null) continue;
                Slot slot = SlotLayout.FromTag(tag);
                if (slot == Slot.None)
                {
                    // A tag this build does not know; it stays on the item.
                    unknown++;
                    continue;
                }
                // The tag is cleared before the checks below. An item that cannot go back loses
                // its tag and keeps its current place.
                item.SlotTag = null;
                if (SlotLayout.IsGear(slot) && item.GearSlot != slot)
                {
                    continue;
                }
                // This check sees items restored earlier in this loop, so the first tagged item
                // for a slot wins. An item already standing on its own slot also finds it taken
                // and is not counted.
                if (At(items, slot) != null)
                {
                    continue;
                }
                item.X = SlotLayout.X(slot);
                item.Y = SlotLayout.Y(slot);
                restored++;
            }
            return restored;
        }

        /// <summary>
        /// Moves every item outside the grid to the first free square, below the
        /// grid if need be. Returns the number of rows the grid needs.
        /// </summary>
        public static int CompactGrave(IList<IPlaced> items, int width, int height)
        {
            List<IPlaced> strays = new List<IPlaced>();
            foreach (IPlaced item in items)
            {
                if (!InGrid(item, width, height))
                {
                    strays.Add(item);
                }
            }
            foreach (IPlaced item in strays)
            {
                // Parking strays at (-1, -1) frees their old positions below the grid.
                // FindFreeBelow then does not see them as taken, and strays can reuse each other's
                // spots.
                item.X = -1;
                item.Y = -1;
            }

            // Starting at the last grid row keeps the result from ever dropping below height. With
            // height 4 and a stray landing on row 5, the result is 6.
            int needed = height - 1;
            foreach (IPlaced item in strays)
            {
                Cell spot = FindFree(items, width, height, false) ?? FindFreeBelow(items, width, height);
                item.X = spot.X;
                item.Y = spot.Y;
                if (spot.Y > needed) needed = spot.Y;
            }
            return Math.Max(height, needed + 1);
        }

        /// <summary>Moves everything out of the slots. Returns how many found no free cell.</summary>
        public static int ReleaseAll(IList<IPlaced> items, int width, int height)
        {
            // This counts items that stay in a slot, not items moved out.
            int left = 0;
            foreach (Slot slot in SlotLayout.All)
            {
                IPlaced item = At(items, slot);
                if (item == null) continue;
                Cell spot = FindFree(items, width, height, false);
                if (spot == null) { left++; continue; }
                item.X = spot.X;
                item.Y = spot.Y;
            }
            return left;
        }
    }
}
