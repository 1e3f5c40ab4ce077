/*
 * Plays whole sessions through GameRun: each test passes launch arguments and a script of typed
 * actions to Play and gets back one transcript in which every action is echoed as "> action" on
 * its own line. Lines and Repeat build long scripts, and After cuts the transcript down to what
 * one step printed. Several tests call Play more than once on one GameRun, with Configure in
 * between, and the later sessions see the config, cache and save files the earlier ones left. Each
 * GameRun is disposed when its test ends.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Baggi.Tests
{
    /// <summary>One test a job: the plug-in loaded into the stand-in game by the start, driven by the player's typed actions.</summary>
    public class JobTests
    {
        /// <summary>
        /// Each part must be a string or a string[]; any other type throws at the cast. For
        /// example, Lines("a", new[] { "b", "c" }, "d") gives a, b, c, d, which lets Repeat output
        /// sit inline among single actions.
        /// </summary>
        private static string[] Lines(params object[] parts) =>
            parts.SelectMany(p => p is string s ? new[] { s } : (string[])p).ToArray();

        /// <summary>
        /// Repeat(3, "give AxeStone") gives three copies. A count of zero gives an empty array, and
        /// a negative count makes Enumerable.Repeat throw.
        /// </summary>
        private static string[] Repeat(int n, string line) => Enumerable.Repeat(line, n).ToArray();

        /// <summary>What a step printed: from its echo to the next action's.</summary>
        private static string After(string output, string action, int nth = 1)
        {
            // Starting at -1 makes the first search begin at 0. Each later search starts one
            // character past the previous hit, so the loop lands on the nth echo.
            int at = -1;
            // The trailing newline is part of the match, so "> click slot 1" does not also match
            // "> click slot 1 right".
            for (int i = 0; i < nth; i++) at = output.IndexOf("> " + action + "\n", at + 1);
            Assert.True(at >= 0, "no step " + action);
            // Searching from at + 2 skips this echo's own "> ". The slice keeps the echo line and
            // stops at the newline before the next echo. For the last step it runs to the end of
            // the transcript.
            int end = output.IndexOf("\n> ", at + 2);
            return end < 0 ? output.Substring(at) : output.Substring(at, end - at);
        }

        [Fact]
        public void J1_StartAndSettings()
        {
            using var g = new GameRun();
            // The check on the text before "> set" shows that no debug lines appear until the set
            // step turns logging on.
            string o = g.Play("", "set General.DebugLogging true", "open");
            Assert.Contains("PeldeBex Baggi 1.0.0 loaded. Slots on, locks on, Place stacks skips locked items yes.", o);
            Assert.Contains("Enabled = true", File.ReadAllText(g.ConfigFile));
            Assert.DoesNotContain("[Debug", o.Substring(0, o.IndexOf("> set")));
            Assert.Contains("[Debug  :PeldeBex Baggi] Slot panel: Block at 1.00 beside the bag", After(o, "open"));

            // Configure writes the value into the config file that the next Play reads. With
            // Enabled false, Describe reports every part off.
            g.Configure("Enabled", "false");
            o = g.Play("", "call Describe");
            Assert.Contains("Disabled in config. No patches.", o);
            Assert.Contains("active=False storage=False locks=False stacklocks=False", o);

            g.Configure("Enabled", "true");
            // The launch argument makes another inventory plug-in appear loaded. The plug-in turns
            // itself off even though Enabled is true again.
            o = g.Play("--plugin shudnal.ExtraSlots", "call Describe");
            Assert.Contains("Another inventory mod is loaded (shudnal.ExtraSlots). Baggi turns itself off", o);
            Assert.Contains("active=False", o);

            // A -batchmode launch with no actions only prints the server notice.
            Assert.Contains("PeldeBex Baggi 1.0.0 is client-only. Nothing to do on a server.", g.Play("-batchmode"));
        }

        [Fact]
        public void J2_GearSlots()
        {
            using var g = new GameRun();
            // The helmet is given into cell (0, 0) and worn, which moves it to its slot. The
            // right-click on the Head slot takes it off. "use 0 0" wears it again, freeing cell
            // (0, 0), so 31 axes and the torch fill every cell while the helmet stays in its slot.
            string o = g.Play("", Lines("give HelmetLeather", "use 0 0", "show", "open", "click slot Head right", "show",
                "use 0 0", Repeat(31, "give AxeStone"), "give Torch", "show", "click slot Head right", "show"));
            // A worn helmet sits at position (0, 10), below the grid, which the panel shows as the
            // Head slot.
            Assert.Contains("at (0, 10): HelmetLeather (worn)", After(o, "show"));
            // Replace turns each empty-cell marker that is followed by a separator into "AxeStone
            // | ". The expected text therefore matches only when the helmet is at cell (0, 0) and
            // the cell after it is empty.
            Assert.Contains("row 0: HelmetLeather | AxeStone", After(o, "show", 2).Replace(". | ", "AxeStone | "));
            Assert.DoesNotContain("(0, 10)", After(o, "show", 2));
            // Items in slots take no bag room: a full grid of 31 and the torch.
            Assert.DoesNotContain("No room", After(o, "give Torch"));
            // The third show lists the torch, so it found a cell even with the bag otherwise full.
            Assert.Contains("Torch", After(o, "show", 3));
            // Taken off with the bag full, it stays in its slot.
            Assert.Contains("at (0, 10): HelmetLeather\n", After(o, "show", 4));
        }

        [Fact]
        public void J3_SlotPanel()
        {
            using var g = new GameRun();
            // The 32 axes fill every cell while the helmet is worn in its slot. "frames 15" lets
            // the panel lay itself out before show. The negative offset then moves it, and
            // PanelPlacement reports it as nudged.
            string o = g.Play("", Lines("give HelmetLeather", "use 0 0", Repeat(32, "give AxeStone"), "open", "frames 15", "show",
                "set Display.PanelOffsetX -40", "frames 3", "call PanelPlacement", "chest mine", "chestsort"));
            string show = After(o, "show");
            Assert.Contains("Panel: Block at 1.00 beside the bag PanelScreenRect = [1302, 728, 234, 292, 0]", show);
            Assert.Contains("Head    HelmetLeather (worn) text=\"\" topic=\"$item_helmetleather\"", show);
            Assert.Contains("Chest   (hint) text=\"\" topic=\"Chest slot\"", show);
            // The first quick slot's label comes from its key binding, Alpha9 by default. The same
            // binding is the "9" in the quick bar text in J6.
            Assert.Contains("1       (empty) text=\"9\" topic=\"Quick slot 9\"", show);
            // Every cell is full and one item is in a slot, so moving the slot item back into the
            // bag would need one more free cell.
            Assert.Contains("note: Bag short by 1 to remove Baggi", show);
            Assert.Contains("PanelPlacement = Block at 1.00 beside the bag, nudged", o);
            Assert.DoesNotContain("not shown", After(o, "chestsort"));
            // The next start recalls the spot from the cache file.
            g.Configure("PanelOffsetX", "0");
            // The first PanelRecalled runs with the same bag-only layout the previous session
            // cached. The second runs after a 7 by 5 chest opens, which is a layout not seen
            // before.
            o = g.Play("", "open", "call PanelRecalled", "close", "chest mine 7 5", "call PanelRecalled");
            Assert.Contains("PanelRecalled = True", After(o, "call PanelRecalled"));
            // A layout never seen is placed afresh, not recalled.
            Assert.Contains("PanelRecalled = False", After(o, "call PanelRecalled", 2));

            using var small = new GameRun();
            // On a screen 800 wide there is no spot clear of the grids with only the bag open.
            // With an 8 by 4 chest open, the panel goes into the bottom strip at 0.85 scale.
            o = small.Play("--screen 800x1080", "open", "call PanelPlacement", "chest mine 8 4", "call PanelPlacement");
            Assert.Contains("PanelPlacement = hidden, no spot clear of the grids", o);
            Assert.Contains("PanelPlacement = Strip at 0.85 along the bottom, over the chest's lower frame", o);
        }

        [Fact]
        public void J4_PanelClicks()
        {
            using var g = new GameRun();
            // The raspberries start at (0, 0) and the wood at (1, 0). The raspberries go to quick
            // slot 1. The wood is refused by the Head slot and put back. Alt-click then locks the
            // slot item, and Shift-click opens the split dialog, where 4 are taken and then put
            // back. A right-click eats one. With a chest open, Ctrl-click moves the rest out of
            // the slot.
            string o = g.Play("", "give Raspberry 10", "give Wood 30", "open", "click bag 0 0", "click slot 1",
                "click bag 1 0", "click slot Head", "click bag 1 0",
                "hold LeftAlt", "click slot 1", "release LeftAlt",
                "hold LeftShift", "click slot 1", "release LeftShift", "show", "split 4", "show", "click slot 1",
                "click slot 1 right", "chest mine", "hold LeftControl", "click slot 1", "release LeftControl", "show");
            Assert.Contains("at (0, 11): Raspberry x10", After(o, "show"));
            Assert.Contains("message Center: That does not go there", After(o, "click slot Head"));
            Assert.Contains("message Center: Locked Raspberry", o);
            Assert.Contains("Split dialog open for Raspberry x10", After(o, "show"));
            // The carried stack shows its lock, and the number split off is in parentheses.
            Assert.Contains("Carrying: Raspberry x10 (locked) (4)", After(o, "show", 2));
            Assert.Contains("message Center: Ate Raspberry", After(o, "click slot 1 right"));
            string last = After(o, "show", 3);
            // This row can only be the chest's: the wood still holds bag cell (1, 0). The stack of
            // 9 carries its lock into the chest.
            Assert.Contains("row 0: Raspberry x9 (locked) | .", last);
            Assert.Contains("1       (empty)", last);
            // The lock mark leaves the slot together with the item.
            Assert.DoesNotContain("(lock mark)", last);
        }

        [Fact]
        public void J5_SlotToGrid()
        {
            using var g = new GameRun();
            // The leather helmet is worn at once. The raspberries go into quick slot 1, back out
            // onto cell (4, 2), back into the slot, and 4 are split onto cell (5, 2). The 6 left
            // are then dropped on the wood at (3, 0), which swaps the two. Last, the worn helmet
            // is picked up and dropped first on the raspberries and then on the bronze helmet.
            string o = g.Play("", "give HelmetLeather", "give HelmetBronze", "give Raspberry 10", "give Wood 30", "use 0 0", "open",
                "click bag 2 0", "click slot 1", "click slot 1", "click bag 4 2", "show",
                "click bag 4 2", "click slot 1", "hold LeftShift", "click slot 1", "release LeftShift", "split 4", "click bag 5 2", "show",
                "click slot 1", "click bag 3 0", "show",
                "click slot Head", "click bag 3 0", "click bag 1 0", "show");
            Assert.Contains("row 2: . | . | . | . | Raspberry x10 |", After(o, "show"));
            string split = After(o, "show", 2);
            Assert.Contains("row 2: . | . | . | . | . | Raspberry x4 |", split);
            Assert.Contains("at (0, 11): Raspberry x6", split);
            string swap = After(o, "show", 3);
            Assert.Contains("row 0: . | HelmetBronze | . | Raspberry x6 |", swap);
            Assert.Contains("at (0, 11): Wood x30", swap);
            // The helmet is refused on the cell the raspberries hold, although the quick slot's
            // raspberries swapped with the wood on that same cell.
            Assert.Contains("message Center: Put it on an empty cell", After(o, "click bag 3 0", 2));
            string gear = After(o, "show", 4);
            Assert.Contains("at (0, 10): HelmetBronze (worn)", gear);
            // After the drop on the bronze helmet, the bronze one is worn in the Head slot and the
            // leather one is at cell (0, 0), not at the cell it was dropped on.
            Assert.Contains("row 0: HelmetLeather |", gear);
            Assert.DoesNotContain("Carrying", gear);
        }

        [Fact]
        public void J6_QuickSlots()
        {
            using var g = new GameRun();
            // The quick bar is read once while the bag is open. Alpha9, and later the rebound F,
            // each eat one raspberry from quick slot 1. CellText 6 reads that slot's label after
            // the rebinding. Hiding the bar through the setting makes the last read false.
            string o = g.Play("", "give Raspberry 10", "open", "click bag 0 0", "click slot 1", "call QuickBarShown", "close",
                "press Alpha9", "frames 2", "show", "set Keys.QuickSlot1 F", "frames 2", "press F", "show", "open", "call CellText 6",
                "close", "set Display.ShowQuickSlotBar false", "call QuickBarShown");
            Assert.Contains("QuickBarShown = False", After(o, "call QuickBarShown"));
            Assert.Contains("message Center: Ate Raspberry", After(o, "press Alpha9"));
            // The bar lists three quick slots with their key labels. "-" marks an empty slot or a
            // key with no label.
            Assert.Contains("Quick bar: 9: Raspberry 9 / 50 | 0: - | -: -", After(o, "show"));
            Assert.Contains("Quick bar: F: Raspberry", After(o, "show", 2));
            // Two raspberries were eaten, one per key press: 10, then 9, then 8.
            Assert.Contains("at (0, 11): Raspberry x8", After(o, "show", 2));
            Assert.Contains("CellText = F", o);
            Assert.Contains("QuickBarShown = False", After(o, "call QuickBarShown", 2));
        }

        [Fact]
        public void J7_Locks()
        {
            using var g = new GameRun();
            // While RightAlt is held, each click toggles the lock instead of picking the stack up.
            // After the lock modifier is set to None, the same held click picks up the whole
            // stack.
            string o = g.Play("", "give Wood 30", "open", "hold RightAlt", "click bag 0 0", "show", "click bag 0 0", "show",
                "set Keys.LockModifier None", "click bag 0 0", "show");
            Assert.Contains("message Center: Locked Wood", After(o, "click bag 0 0"));
            Assert.Contains("Lock marks on bag cells: (0, 0)", After(o, "show"));
            Assert.Contains("message Center: Unlocked Wood", After(o, "click bag 0 0", 2));
            Assert.DoesNotContain("Lock marks", After(o, "show", 2));
            Assert.Contains("Carrying: Wood x30 (30)", After(o, "show", 3));
        }

        [Fact]
        public void J8_PlaceStacksGuard()
        {
            using var g = new GameRun();
            // One stone and one wood are split into the chest's first two cells, and the bag's
            // stone stack is then locked. The first stackall must skip the locked stone. Once the
            // guard is off, the second stackall moves it too.
            string o = g.Play("", "give Stone 20", "give Wood 30", "chest mine",
                "hold LeftShift", "click bag 0 0", "split 1", "click chest 0 0", "click bag 1 0", "split 1", "click chest 1 0", "release LeftShift",
                "hold LeftAlt", "click bag 0 0", "release LeftAlt", "stackall", "show", "set Locks.GuardPlaceStacks false", "stackall", "show");
            string guarded = After(o, "show");
            Assert.Contains("row 0: Stone x19 (locked) | .", guarded);
            // The chest row starts with the single stone, printed with no count, and the wood has
            // all 30 added to it.
            Assert.Contains("row 0: Stone | Wood x30 |", guarded);
            Assert.Contains("row 0: Stone x20 | Wood x30 |", After(o, "show", 2));
        }

        [Fact]
        public void J9_Sort()
        {
            using var g = new GameRun();
            // The axes fill row 0. Row 1 holds wood, stone, raspberries, helmet and trinket, and
            // the trinket is worn into its slot. Ten wood are split onto (6, 2) and the stone is
            // locked before the bag sort. Ctrl-click then sends raspberries and helmet to the
            // chest in that order, and the chest is sorted. The last chest is one the game reports
            // as in use.
            string o = g.Play("", Lines(Repeat(8, "give AxeStone"), "give Wood 30", "give Stone 10", "give Raspberry 5", "give HelmetLeather",
                "give TrinketAmber", "use 4 1", "open", "hold LeftShift", "click bag 0 1", "release LeftShift", "split 10", "click bag 6 2",
                "hold LeftAlt", "click bag 1 1", "release LeftAlt", "sort", "show",
                "chest mine", "hold LeftControl", "click bag 2 1", "click bag 0 1", "release LeftControl", "show", "chestsort", "show",
                "close", "chest other", "call SortOpenContainer"));
            string bag = After(o, "show");
            // The locked stone keeps cell (1, 1), and the two wood stacks rejoin into one stack of
            // 30.
            Assert.Contains("row 1: HelmetLeather | Stone x10 (locked) | Raspberry x5 | Wood x30 | . |", bag);
            Assert.Contains("at (5, 10): TrinketAmber (worn)", bag);
            Assert.Contains("row 0: AxeStone | AxeStone", bag);
            Assert.Contains("row 0: Raspberry x5 | HelmetLeather | .", After(o, "show", 2));
            Assert.Contains("row 0: HelmetLeather | Raspberry x5 | .", After(o, "show", 3));
            // Sorting the chest that is in use shows the game's own in-use message token.
            Assert.Contains("message Center: $msg_inuse", After(o, "call SortOpenContainer"));
        }

        [Fact]
        public void J10_SaveAndLoad()
        {
            using var g = new GameRun();
            // Saving writes each slot item into a bag cell with a slot tag, bottom row first. The
            // helmet goes to (0, 3) and the raspberries from quick slot 3 to (1, 3). After the
            // save, show finds the raspberries back at their slot position (2, 11).
            string o = g.Play("", "give HelmetLeather", "use 0 0", "give Raspberry 5", "open", "click bag 0 0", "click slot 3", "close", "save", "show");
            string file = File.ReadAllText(g.SaveFile);
            Assert.Contains("HelmetLeather\t1\t1\t0\t3\t1\t100\t0\tcom.garletor.peldebex.baggi.slot=helmet", file);
            Assert.Contains("Raspberry\t5\t1\t1\t3\t0\t100\t0\tcom.garletor.peldebex.baggi.slot=q3", file);
            Assert.Contains("at (2, 11): Raspberry x5", After(o, "show"));

            // Loading puts the tagged helmet back in its slot. The raspberries have no gear slot,
            // and show finds them at (2, 11) again. ThrowInNextSaveAfter 2 makes the save's
            // placement throw part way through.
            o = g.Play("", "show", "call ThrowInNextSaveAfter 2", "save", "show");
            Assert.Contains("Loaded: 1 item(s) back in their slots.", o);
            string loaded = After(o, "show");
            Assert.Contains("at (0, 10): HelmetLeather (worn)\n", loaded);
            Assert.Contains("at (2, 11): Raspberry x5\n", loaded);
            Assert.Contains("Placing slot items for the save failed; the bag is saved as it was.", After(o, "save"));
            // Only the bag section is compared, which shows that the failed save moved nothing.
            Assert.Equal(loaded.Substring(loaded.IndexOf("Bag")).Trim(), After(o, "show", 2).Substring(After(o, "show", 2).IndexOf("Bag")).Trim());
            // The file now holds the helmet at its slot position (0, 10) with an empty tag, as the
            // bag was.
            Assert.Contains("HelmetLeather\t1\t1\t0\t10\t1\t100\t0\t\n", File.ReadAllText(g.SaveFile).Replace("\r", ""));

            // Both lines use cell (2, 0). The wood carries a slot tag that is not known.
            File.WriteAllLines(g.SaveFile, new[]
            {
                "Wood\t5\t1\t2\t0\t0\t100\t0\tcom.garletor.peldebex.baggi.slot=q9",
                "Stone\t5\t1\t2\t0\t0\t100\t0\t",
            });
            o = g.Play("", "show");
            Assert.Contains("1 carry a slot tag this version does not know and stay in the bag.", o);
            Assert.Contains("1 item(s) shared a cell with another and moved to a free one.", o);
            // The later line, Stone, is the one moved, to the first free cell (0, 0). The wood
            // stays in the bag with its unknown tag kept.
            Assert.Contains("row 0: Stone x5 | . | Wood x5 (tag q9) |", o);
        }

        [Fact]
        public void J11_Release()
        {
            using var g = new GameRun();
            // The second release moves the worn helmet into the bag while it stays worn. Two uses
            // take it off and wear it again, so it is back in its slot. The save then fails before
            // any placement, so the file keeps the helmet at its slot position for the next
            // session.
            string o = g.Play("", "console baggi_release", "give HelmetLeather", "use 0 0", "console baggi_release", "show",
                "use 0 0", "use 0 0", "call ThrowInNextSaveAfter 0", "save");
            Assert.Contains("Nothing is in Baggi's slots. Removing Baggi loses nothing.", After(o, "console baggi_release"));
            Assert.Contains("Moved 1 item(s) into the bag. Removing Baggi now loses nothing.", After(o, "console baggi_release", 2));
            Assert.Contains("row 0: HelmetLeather (worn) |", After(o, "show"));

            g.Configure("Enabled", "false");
            o = g.Play("", "show");
            // On a start with Enabled false, the item found at a slot position is moved into the
            // bag.
            Assert.Contains("Baggi is off: moved 1 item(s) out of its slots into the bag.", o);
            Assert.Contains("row 0: HelmetLeather (worn) |", o);
        }

        /// <summary>The only world started inside the test process: it breaks the HUD under the running plug-in.</summary>
        [Fact]
        public void J11_PanelFailureTurnsSlotsOffAndReleases()
        {
            using var g = new GameRun();
            // This world runs in the test process itself, so the test can reach Hud.instance and
            // change it. Actions.Do runs one action and returns what it printed.
            var w = StandIn.World.Start(g.Folder, false, new string[0]);
            StandIn.Actions.Do(w, "give HelmetLeather");
            StandIn.Actions.Do(w, "use 0 0");
            // The hotkey bar's cell loses its picture, so the quick bar cannot be built again.
            var prefab = Hud.instance.GetComponentInChildren<HotkeyBar>().m_elementPrefab;
            UnityEngine.Object.Destroy(prefab.transform.Find("icon").gameObject);
            // The key change makes the quick bar be built again over the following frames, and
            // that build meets the missing icon.
            string o = StandIn.Actions.Do(w, "frames 1") + StandIn.Actions.Do(w, "set Keys.QuickSlot1 F") + StandIn.Actions.Do(w, "frames 2") + StandIn.Actions.Show(w);
            Assert.Contains("The slot panel failed, so Baggi stops holding items in slots this session.", o);
            Assert.Contains("message Center: Baggi's gear slots stopped working. Your slot items are back in the bag.", o);
            Assert.Contains("row 0: HelmetLeather (worn) |", o);
            // Slot storage stays off for the rest of this world.
            Assert.Contains("storage=False", StandIn.Actions.Do(w, "call Describe"));
        }

        [Fact]
        public void J12_Grave()
        {
            using var g = new GameRun();
            var gear = new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", "BeltStrength", "TrinketAmber" };
            // Each gear piece is given into cell (0, 0) and worn, which frees the cell for the
            // next. Three stacks go into quick slots 1 to 3. The 32 axes then fill the bag before
            // death, so 9 slot items must also go into the grave.
            string o = g.Play("", Lines(gear.SelectMany(n => new[] { "give " + n, "use 0 0" }).ToArray(),
                "give Raspberry 5", "give Wood 5", "give Stone 5", "open", "click bag 0 0", "click slot 1", "click bag 1 0", "click slot 2",
                "click bag 2 0", "click slot 3", "close", Repeat(32, "give AxeStone"), "die", "show"));
            string show = After(o, "show");
            // The 32 axes and 9 slot items need more than the 8 by 4 grid, so the grave grows to 6
            // rows.
            Assert.Contains("Tombstone (8x6):", show);
            Assert.Equal(32, Regex.Matches(show, "AxeStone").Count);
            foreach (string n in gear.Concat(new[] { "Raspberry x5", "Wood x5", "Stone x5" }))
                Assert.Contains(n, show.Substring(show.IndexOf("Tombstone")));
            // No item in the grave listing is left at a slot position.
            Assert.DoesNotContain("  at (", show);
        }

        [Fact]
        public void J13_PublicApi()
        {
            using var g = new GameRun();
            // ToggleLock 0 10 locks the worn helmet through its slot position. It is then dragged
            // from slot 0 into slot 6 and read back. QuickMoveFromSlot 6 runs with no chest open.
            // Last, a long key name is bound to the second quick slot so CellBoundsProblem has
            // something to report.
            string o = g.Play("", "give HelmetLeather", "use 0 0", "give Wood 30", "call IsActive", "call IsStorageOn", "call SlotItem 0",
                "call SlotPosition 7", "call ToggleLock 0 10", "call IsLocked 0 10", "open", "call DragFromSlot 0", "call DropDragOnSlot 6",
                "call SlotItem 6", "call QuickMoveFromSlot 6", "call SortBag", "call Release", "call PanelBuilt", "call PanelScreenRect",
                "call BagScreenRect", "call IconScreenRect 0", "call TooltipTopic 1", "call HintShown 1", "call PanelPlacement", "call QuickBarShown",
                "call PanelBackingShown", "call PanelInheritedAlpha", "call RecipeRowsScreenRect", "call ChestGridRects", "call CellBoundsProblem",
                "set Keys.QuickSlot2 RightControl", "call CellBoundsProblem");
            Assert.Contains("IsActive = True", o);
            Assert.Contains("IsStorageOn = True", o);
            Assert.Contains("SlotItem = HelmetLeather (worn)", o);
            Assert.Contains("SlotPosition = (1, 11)", o);
            Assert.Contains("IsLocked = True", o);
            Assert.Contains("DragFromSlot = True", o);
            // Once in slot 6, the helmet is no longer worn but keeps its lock.
            Assert.Contains("SlotItem = HelmetLeather (locked)", After(o, "call SlotItem 6"));
            // The two step outputs are joined because the drop message can print under either
            // step.
            Assert.Contains("message TopLeft: Dropped", After(o, "call QuickMoveFromSlot 6") + After(o, "call SortBag"));
            // By the time of the release, the helmet has left slot 6, so nothing is in the slots.
            Assert.Contains("Release = Nothing is in Baggi's slots.", o);
            Assert.Contains("PanelBuilt = True", o);
            Assert.Contains("PanelScreenRect = [1302, 728, 234, 292, 0]", o);
            Assert.Contains("BagScreenRect = [630, 690, 664, 330]", o);
            Assert.Contains("IconScreenRect = [1322, 952, 48, 48]", o);
            Assert.Contains("TooltipTopic = Chest slot", o);
            Assert.Contains("HintShown = True", o);
            Assert.Contains("PanelPlacement = Block at 1.00 beside the bag", o);
            Assert.Contains("QuickBarShown = False", o);
            Assert.Contains("PanelBackingShown = False", o);
            Assert.Contains("PanelInheritedAlpha = 1", o);
            Assert.Contains("RecipeRowsScreenRect = [50, 400, 300, 560]", o);
            Assert.Contains("ChestGridRects = [645, 365, 560, 280, 645, 365, 560, 280, 645, 365, 560, 280]", o);
            // An empty value means every key label fits its cell.
            Assert.Contains("CellBoundsProblem = \n", o);
            Assert.Contains("CellBoundsProblem = Quick2 binding \"RightControl\" over by", After(o, "call CellBoundsProblem", 2));
        }
    }
}
