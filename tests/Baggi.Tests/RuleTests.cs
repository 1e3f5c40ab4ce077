/*
 * Calls the plug-in's rules directly on small hand-built inputs. These are slot placement, save
 * tagging and grave packing in SlotRules, merge-and-place sorting in SortPlanner, panel placement
 * on plain boxes, the layout cache line format, lock data, the slot position map, the fault
 * counter and all-or-nothing patching. Item is a bare IPlaced, and the rules move and retag it in
 * place, so each test reads X, Y and SlotTag back after a call. Y values of 10 and 11 are slot
 * positions below the grid, and 12 is where an item with no free cell ends up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PeldeBex.Baggi;
using PeldeBex.Core;
using Xunit;

namespace Baggi.Tests
{
    /// <summary>The rules the jobs rest on, called directly.</summary>
    public class RuleTests
    {
        /// <summary>
        /// All members are settable so the rules can move and tag an item. A GearSlot of Slot.None
        /// marks an item that is not gear.
        /// </summary>
        private sealed class Item : IPlaced
        {
            public int X { get; set; }
            public int Y { get; set; }
            public bool Equipped { get; set; }
            public Slot GearSlot { get; set; } = Slot.None;
            public string SlotTag { get; set; }
            public Item(int x, int y) { X = x; Y = y; }
        }

        /// <summary>
        /// The result is a List so a test can add an item after the first call.
        /// </summary>
        private static List<IPlaced> Items(params Item[] items) => items.Cast<IPlaced>().ToList();

        // ---- SlotRules ----

        [Fact]
        public void FindFree_ReadsTopDownOrBottomRowsFirstWithRowZeroLast()
        {
            // The grid is 2 wide and 3 tall, with (0, 0) and (0, 2) taken. Top-down gives (1, 0)
            // and bottom-first gives (1, 2). The extra 2, 3 and 5 match cells (0, 1), (1, 1) and
            // (1, 2) counted as y * 2 + x, which leaves only row zero's (1, 0). Adding 1 covers
            // that cell too, so the result is null.
            var items = Items(new Item(0, 0), new Item(0, 2));
            var top = SlotRules.FindFree(items, 2, 3, false);
            Assert.Equal((1, 0), (top.X, top.Y));
            var bottom = SlotRules.FindFree(items, 2, 3, true);
            Assert.Equal((1, 2), (bottom.X, bottom.Y));
            var rowZero = SlotRules.FindFree(items, 2, 3, true, new[] { 2, 3, 5 });
            Assert.Equal((1, 0), (rowZero.X, rowZero.Y));
            Assert.Null(SlotRules.FindFree(items, 2, 3, true, new[] { 1, 2, 3, 5 }));
        }

        [Fact]
        public void PlaceEquipped_SwapsWithAnUnwornOccupantAndRefusesAWornOne()
        {
            // The worn helmet at (3, 1) trades places with the unworn one already in the Head
            // slot.
            var worn = new Item(3, 1) { Equipped = true, GearSlot = Slot.Helmet };
            var spare = new Item(0, 10) { GearSlot = Slot.Helmet };
            var items = Items(worn, spare);
            Assert.True(SlotRules.PlaceEquipped(items, worn));
            Assert.Equal((0, 10, 3, 1), (worn.X, worn.Y, spare.X, spare.Y));

            var other = new Item(5, 2) { Equipped = true, GearSlot = Slot.Helmet };
            items.Add(other);
            // Now the worn helmet occupies the slot, so another worn helmet is refused and stays
            // put. The unworn spare is refused as well.
            Assert.False(SlotRules.PlaceEquipped(items, other));
            Assert.Equal((5, 2), (other.X, other.Y));
            Assert.False(SlotRules.PlaceEquipped(items, spare));
        }

        [Fact]
        public void AfterUnequip_MovesToTheFirstFreeCellOrStaysWhenTheBagIsFull()
        {
            // In a 2 by 1 bag, both cells are taken, so the legs piece keeps (2, 10). In 2 by 2,
            // it goes to the first free cell, (0, 1). A quick-slot item with no gear slot is never
            // moved by this rule.
            var piece = new Item(2, 10) { GearSlot = Slot.Legs };
            var full = Items(piece, new Item(0, 0), new Item(1, 0));
            Assert.False(SlotRules.AfterUnequip(full, piece, 2, 1));
            Assert.Equal((2, 10), (piece.X, piece.Y));
            Assert.True(SlotRules.AfterUnequip(full, piece, 2, 2));
            Assert.Equal((0, 1), (piece.X, piece.Y));
            var quick = new Item(0, 11);
            Assert.False(SlotRules.AfterUnequip(Items(quick), quick, 2, 2));
        }

        [Fact]
        public void RepairCollisions_MovesEveryLaterItemOnACellAndGoesBelowTheGridWhenFull()
        {
            // On a 2 by 1 grid, b takes the last free cell (1, 0) and c has none, so it goes to
            // (0, 12). The count is the two items that moved.
            Item a = new Item(0, 0), b = new Item(0, 0), c = new Item(0, 0);
            Assert.Equal(2, SlotRules.RepairCollisions(Items(a, b, c), 2, 1));
            Assert.Equal((0, 0, 1, 0, 0, 12), (a.X, a.Y, b.X, b.Y, c.X, c.Y));
        }

        [Fact]
        public void PlaceForSave_TagsBottomRowsFirstAndAThrowIsUndoneExactly()
        {
            // On a 2 by 2 grid with (0, 1) taken, the helmet gets bottom-row cell (1, 1) and tag
            // "helmet". The quick item at x 2 of row 11 gets (0, 0) and "q3", which replaces
            // "old". The return of 0 means every item found a cell.
            var helmet = new Item(0, 10) { GearSlot = Slot.Helmet, Equipped = true };
            var quick = new Item(2, 11) { SlotTag = "old" };
            var undo = new List<PlacementUndo>();
            var items = Items(helmet, quick, new Item(0, 1));
            Assert.Equal(0, SlotRules.PlaceForSave(items, 2, 2, undo));
            Assert.Equal((1, 1, "helmet", 0, 0, "q3"), (helmet.X, helmet.Y, helmet.SlotTag, quick.X, quick.Y, quick.SlotTag));
            SlotRules.Undo(undo);
            Assert.Equal((0, 10, null, 2, 11, "old"), (helmet.X, helmet.Y, helmet.SlotTag, quick.X, quick.Y, quick.SlotTag));
            Assert.Empty(undo);

            // The last argument makes the call throw after one placement. The undo list then holds
            // exactly that one entry, and Undo reverts it.
            Assert.Throws<InvalidOperationException>(() => SlotRules.PlaceForSave(items, 2, 2, undo, 1));
            Assert.Single(undo);
            SlotRules.Undo(undo);
            Assert.Equal((0, 10, null), (helmet.X, helmet.Y, helmet.SlotTag));

            // On a 1 by 1 grid that is already full, both slot items go unplaced.
            Assert.Equal(2, SlotRules.PlaceForSave(Items(helmet, quick, new Item(0, 0)), 1, 1, undo));
        }

        [Fact]
        public void RestoreFromTags_SkipsGearForAnotherSlotAndKeepsUnknownTags()
        {
            // The helmet's "chest" tag is for another slot, so the tag is dropped and the item
            // stays. "q9" is unknown, so it is kept and counted. The first "q2" goes to quick slot
            // position (1, 11), and the second finds that slot taken, so it stays with its tag
            // cleared.
            var wrongGear = new Item(0, 0) { GearSlot = Slot.Helmet, SlotTag = "chest" };
            var unknown = new Item(1, 0) { SlotTag = "q9" };
            var quick = new Item(2, 0) { SlotTag = "q2" };
            var second = new Item(3, 0) { SlotTag = "q2" };
            Assert.Equal(1, SlotRules.RestoreFromTags(Items(wrongGear, unknown, quick, second), out int unknownCount));
            Assert.Equal(1, unknownCount);
            Assert.Equal((0, 0, null), (wrongGear.X, wrongGear.Y, wrongGear.SlotTag));
            Assert.Equal("q9", unknown.SlotTag);
            Assert.Equal((1, 11, null), (quick.X, quick.Y, quick.SlotTag));
            Assert.Equal((3, 0, null), (second.X, second.Y, second.SlotTag));
        }

        [Fact]
        public void CompactGrave_FillsFreeCellsThenGrowsRows()
        {
            // On 2 by 1, the strays take free cell (1, 0), then the grid grows a row for (0, 1)
            // and (1, 1). The call returns the new row count, 2. With no strays, the row count
            // given comes back unchanged.
            var strays = new[] { new Item(0, 10), new Item(1, 10), new Item(0, 11) };
            var items = Items(strays.Concat(new[] { new Item(0, 0) }).ToArray());
            Assert.Equal(2, SlotRules.CompactGrave(items, 2, 1));
            Assert.Equal(new[] { (1, 0), (0, 1), (1, 1) }, strays.Select(s => (s.X, s.Y)));
            Assert.Equal(4, SlotRules.CompactGrave(Items(new Item(0, 0)), 2, 4));
        }

        [Fact]
        public void ReleaseAll_CountsWhatFoundNoCell()
        {
            // On 1 by 1, the gear item takes (0, 0). The quick item has no cell, keeps (1, 11) and
            // is counted.
            Item gear = new Item(0, 10), quick = new Item(1, 11);
            Assert.Equal(1, SlotRules.ReleaseAll(Items(gear, quick), 1, 1));
            Assert.Equal((0, 0, 1, 11), (gear.X, gear.Y, quick.X, quick.Y));
        }

        // ---- SortPlanner ----

        private static SortEntry Wood(int id, int stack, int x, int y) =>
            new SortEntry { Id = id, Kind = "$wood", Name = "Wood", TypeOrder = 16, Stack = stack, MaxStack = 50, X = x, Y = y };

        [Fact]
        public void Plan_PoursStacksUpToTheCapAndKeepsSurplusOnTheLast()
        {
            // 40 + 30 + 20 = 90 wood with a cap of 50. The first entry fills to 50, the second
            // takes the other 40 and the third is emptied.
            var merged = SortPlanner.Plan(new[] { Wood(0, 40, 0, 0), Wood(1, 30, 1, 0), Wood(2, 20, 2, 0) }, 3, 1, 0);
            Assert.Equal(new[] { 50, 40, 0 }, merged.OrderBy(r => r.Id).Select(r => r.Stack));
            // 120 wood: the first entry takes 50 and the 70 left stay on the last, even above the
            // cap.
            var over = SortPlanner.Plan(new[] { Wood(0, 60, 0, 0), Wood(1, 60, 1, 0) }, 2, 1, 0);
            Assert.Equal(new[] { 50, 70 }, over.OrderBy(r => r.Id).Select(r => r.Stack));
        }

        [Fact]
        public void Plan_LeavesFixedOffGridAndTopRowItemsAndGivesNullWithoutRoom()
        {
            var entries = new[]
            {
                new SortEntry { Id = 0, Name = "b", Kind = "b", X = 1, Y = 1 },
                new SortEntry { Id = 1, Name = "z", Kind = "z", X = 0, Y = 1, Fixed = true },
                new SortEntry { Id = 2, Name = "c", Kind = "c", X = 0, Y = 10 },
                new SortEntry { Id = 3, Name = "d", Kind = "d", X = 0, Y = 0 },
                new SortEntry { Id = 4, Name = "a", Kind = "a", X = 0, Y = 2 },
            };
            // The last argument 1 leaves row 0 alone, so d stays at (0, 0). The fixed z and the
            // off-grid c also stay. The movable a and b go in name order into the free cells from
            // row 1: (1, 1), then (0, 2).
            var byId = SortPlanner.Plan(entries, 2, 3, 1).ToDictionary(r => r.Id, r => (r.X, r.Y));
            Assert.Equal((0, 1), byId[1]);
            Assert.Equal((0, 10), byId[2]);
            Assert.Equal((0, 0), byId[3]);
            Assert.Equal((1, 1), byId[4]);
            Assert.Equal((0, 2), byId[0]);
            // Two items on one cell leave one with nowhere to go.
            Assert.Null(SortPlanner.Plan(new[] { new SortEntry { Id = 0 }, new SortEntry { Id = 1 } }, 1, 1, 0));
        }

        // ---- PanelPlacer ----

        private static readonly Box[] Sizes = { new Box(0, 0, 200, 300), new Box(0, 0, 400, 150), new Box(0, 0, 700, 80) };

        [Fact]
        public void Choose_TriesEveryFullSizeSpotBeforeAnySmallerScale()
        {
            // The first size, 200 by 300, fits below the bag at full scale. Top is the bag's Y of
            // 600 less the margin of 10, so Y counts up the screen.
            var p = PanelPlacer.Choose(new Box(0, 0, 1000, 1000), new Box(300, 600, 600, 300), null, null, Sizes, 10f);
            Assert.Equal(("below the bag", 1f, PanelShape.Block), (p.Where, p.Scale, p.Shape));
            Assert.Equal((300f, 590f), (p.Left, p.Top));
        }

        [Fact]
        public void Choose_TakesASpotOverTheHudOnlyWhenNoClearOneIsLeftAtThatScale()
        {
            var screen = new Box(0, 0, 1000, 1000);
            var bag = new Box(300, 600, 400, 300);
            var hud = new List<Box> { new Box(700, 800, 20, 20) };
            // The small HUD box does not touch the spot below the bag. A HUD box over the whole
            // screen leaves only the spot flagged as over the HUD, still at scale 1.
            var p = PanelPlacer.Choose(screen, bag, null, null, Sizes, 10f, null, hud);
            Assert.Equal(("below the bag", 1f), (p.Where, p.Scale));
            var everywhere = new List<Box> { new Box(0, 0, 1000, 1000) };
            p = PanelPlacer.Choose(screen, bag, null, null, Sizes, 10f, null, everywhere);
            Assert.Equal(("beside the bag, over the HUD column", 1f), (p.Where, p.Scale));
        }

        [Fact]
        public void Choose_FallsBackToTheBottomStripWithAChestAndElseHides()
        {
            var screen = new Box(0, 0, 800, 700);
            var bag = new Box(0, 400, 800, 300);
            var chest = new Box(0, 60, 800, 330);
            // The bag takes Y 400 to 700 and the chest 60 to 390, so no block fits. The 700 by 80
            // strip goes at Top 80, spanning Y 0 to 80, over the chest's lowest 20 and on top. A
            // box over Y 0 to 100 in the seventh argument rules the strip out, so the panel is
            // hidden, as it is when the bag fills the screen.
            var p = PanelPlacer.Choose(screen, bag, chest, null, Sizes, 10f);
            Assert.Equal(("along the bottom, over the chest's lower frame", PanelShape.Strip, 1f, true), (p.Where, p.Shape, p.Scale, p.OnTop));
            Assert.Equal((0f, 80f), (p.Left, p.Top));
            p = PanelPlacer.Choose(screen, bag, chest, null, Sizes, 10f, new List<Box> { new Box(0, 0, 800, 100) });
            Assert.True(p.Hidden);
            Assert.True(PanelPlacer.Choose(screen, new Box(0, 0, 800, 700), null, null, Sizes, 10f).Hidden);
        }

        [Fact]
        public void Nudge_KeepsThePanelOnScreen()
        {
            var screen = new Box(0, 0, 1000, 800);
            var placed = new Placement { Left = 700, Top = 500, Box = new Box(700, 200, 200, 300), Where = "beside the bag" };
            // A move of +500 would put Left at 1200, but it stops at 1000 - 200 = 800. Top stops
            // at 800, so Box.Y is 800 - 300 = 500. A move of -900 stops at Left 0 and Top 300, the
            // panel's height. A zero move adds no "nudged".
            var p = PanelPlacer.Nudge(placed, 500, 500, screen);
            Assert.Equal((800f, 800f, 500f, "beside the bag, nudged"), (p.Left, p.Top, p.Box.Y, p.Where));
            p = PanelPlacer.Nudge(placed, -900, -900, screen);
            Assert.Equal((0f, 300f), (p.Left, p.Top));
            Assert.Equal("beside the bag", PanelPlacer.Nudge(placed, 0, 0, screen).Where);
        }

        // ---- RestLayouts, LockData, SlotLayout ----

        [Fact]
        public void RestLayouts_RoundTripsAndRejectsUnreadableLines()
        {
            var spot = new RestSpot { Shape = PanelShape.Wide, Scale = 0.85f, X = 672.25f, Y = -13.1f, OnTop = true, Hidden = false, Backing = true };
            // The key is the part before the first "|" and may itself contain "/" and ",".
            string line = RestLayouts.Format("1.0.0+1.0.0/1920x1080@1.000/bag/0.0,0.0", spot);
            Assert.True(RestLayouts.TryParse(line, out string key, out RestSpot back));
            Assert.Equal("1.0.0+1.0.0/1920x1080@1.000/bag/0.0,0.0", key);
            Assert.True(RestLayouts.Same(spot, back));
            Assert.Equal(spot, back);
            // Each bad line differs from a well-formed eight-field line in one way: seven fields,
            // an empty key, a 3, a 0, NaN, or a word where a number belongs.
            foreach (string bad in new[] { "k|1|1|0|0|0|0", "|1|1|0|0|0|0|0", "k|3|1|0|0|0|0|0", "k|1|0|0|0|0|0|0", "k|1|1|NaN|0|0|0|0", "k|1|1|0|0|true|0|0" })
                Assert.False(RestLayouts.TryParse(bad, out _, out _), bad);
        }

        [Fact]
        public void LockData_KeepsAValueItDidNotWrite()
        {
            var data = new Dictionary<string, string>();
            // The first toggle writes the lock and the second removes it, so the dictionary is
            // empty again.
            Assert.True(LockData.Toggle(data));
            Assert.False(LockData.Toggle(data));
            Assert.Empty(data);
            data[Names.LockKey] = "someone else's";
            // With a value it did not write, a toggle reports locked but leaves that value in
            // place.
            Assert.True(LockData.Toggle(data));
            Assert.Equal("someone else's", data[Names.LockKey]);
            Assert.True(LockData.HasUnknownValue(data));
            Assert.True(LockData.IsLocked(data));
        }

        [Fact]
        public void SlotLayout_PositionsAndTagsAreInverses()
        {
            foreach (Slot slot in SlotLayout.All)
            {
                Assert.Equal(slot, SlotLayout.At(SlotLayout.X(slot), SlotLayout.Y(slot)));
                Assert.Equal(slot, SlotLayout.FromTag(SlotLayout.TagValue(slot)));
            }
            // x 6 of row 10 and x 3 of row 11 are past the last gear and quick positions. Tags are
            // matched case-sensitively, so "Helmet" is not a tag.
            Assert.Equal(Slot.None, SlotLayout.At(6, 10));
            Assert.Equal(Slot.None, SlotLayout.At(3, 11));
            Assert.Equal(Slot.None, SlotLayout.FromTag("Helmet"));
        }

        // ---- Faults and PatchGroup ----

        [Fact]
        public void Faults_TurnAHookOffOnlyAfterTheLimitInARow()
        {
            // The counter is static and keyed by hook name, so the name is unique to this test.
            // Four failures in a row return false, Worked starts the run again, and only the fifth
            // failure in a row returns true.
            for (int i = 0; i < 4; i++) Assert.False(Faults.Failed("rule test hook", "failed"));
            Faults.Worked("rule test hook");
            for (int i = 0; i < 4; i++) Assert.False(Faults.Failed("rule test hook", "failed"));
            Assert.True(Faults.Failed("rule test hook", "failed"));
        }

        public static class Target
        {
            /// <summary>
            /// NoInlining keeps callers going through the method that Harmony patches. An inlined
            /// body would skip the postfix.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static int Value() => 1;
        }

        [HarmonyPatch(typeof(Target), nameof(Target.Value))]
        private static class Good
        {
            private static void Postfix(ref int __result) { __result = 2; }
        }

        /// <summary>
        /// "Missing" names no method on Target, so this patch class cannot be applied.
        /// </summary>
        [HarmonyPatch(typeof(Target), "Missing")]
        private static class Bad
        {
            private static void Postfix() { }
        }

        [Fact]
        public void PatchGroup_AppliesAllOrNone()
        {
            var mod = new ModInfo("test.guid", "Test", "1.0.0");
            // Good is applied before Bad fails, yet Target.Value still returns 1, so the whole
            // group was left unapplied.
            var failed = PatchGroup.Apply(mod, "half", new[] { typeof(Good), typeof(Bad) });
            Assert.False(failed.Applied);
            Assert.Equal(1, Target.Value());
            var whole = PatchGroup.Apply(mod, "whole", new[] { typeof(Good) });
            Assert.True(whole.Applied);
            Assert.Equal(2, Target.Value());
            // The patch is removed so it does not outlive this test in the shared process.
            new Harmony(mod.HarmonyId("whole")).UnpatchAll(mod.HarmonyId("whole"));
        }
    }
}
