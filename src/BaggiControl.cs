/*
 * Exposes the mod's slot storage, slot panel, sorting and locking through static members that take
 * and return only ints, floats, bools and strings, casting each int slot to Slot before passing it
 * to Slots, SlotPanel, SlotDrops or the other helpers. Screen rectangles come back as flat float
 * arrays of four values {x, y, w, h} per rectangle, with extra values appended where a method says
 * so. Many members read InventoryGui.instance or Player.m_localPlayer directly. The rect readers
 * that check the GUI return zeros or an empty array when it is missing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using PeldeBex.Baggi.Patches;
using PeldeBex.Core;

namespace PeldeBex.Baggi
{
    public static class BaggiControl
    {
        /// <summary>
        /// Reports unlocked for a null item or while the plugin is inactive. An exception from the
        /// lookup is logged at debug level and also reported as unlocked, so the caller gets a
        /// plain false instead of the error.
        /// </summary>
        public static bool IsLocked(ItemDrop.ItemData item)
        {
            try
            {
                if (item == null || !Plugin.Active)
                    return false;
                return LockData.IsLocked(item.m_customData);
            }
            catch (Exception e)
            {
                Log.Debug("IsLocked failed: " + e.Message);
                return false;
            }
        }

        public static bool IsActive => Plugin.Active;
        public static bool IsStorageOn => Slots.On;
        /// <summary>
        /// The int is cast straight to Slot with no check that it names a defined member.
        /// </summary>
        public static ItemDrop.ItemData SlotItem(int slot) => Slots.ItemIn(Slots.LocalInventory, (Slot)slot);
        public static Vector2i SlotPosition(int slot) => new Vector2i(SlotLayout.X((Slot)slot), SlotLayout.Y((Slot)slot));
        public static void DropDragOnSlot(int slot) => SlotDrops.DropOnSlot(InventoryGui.instance, Player.m_localPlayer, (Slot)slot);
        /// <summary>
        /// Starts a drag of the whole stack (item.m_stack) out of the local player's own inventory.
        /// Returns false and sets nothing up when the slot is empty.
        /// </summary>
        public static bool DragFromSlot(int slot)
        {
            var player = Player.m_localPlayer;
            var item = Slots.ItemIn(player.GetInventory(), (Slot)slot);
            if (item == null) return false;
            InventoryGui.instance.SetupDragItem(item, player.GetInventory(), item.m_stack);
            return true;
        }
        public static void QuickMoveFromSlot(int slot) =>
            SlotDrops.QuickMove(InventoryGui.instance, Player.m_localPlayer, Slots.ItemIn(Slots.LocalInventory, (Slot)slot));
        public static bool SortBag() => Sorting.Sort(Slots.LocalInventory, 1, Player.m_localPlayer);
        public static void SortOpenContainer() => Sorting.SortContainer();
        public static void ToggleLock(ItemDrop.ItemData item) => Locks.Toggle(item);
        /// <summary>
        /// Only stores the count; nothing happens here until the storage patches read that field.
        /// </summary>
        public static void ThrowInNextSaveAfter(int items) => StoragePatches.ThrowInSaveAfter = items;
        /// <summary>
        /// Runs the release command with a null argument and hands back the text it produces.
        /// </summary>
        public static string Release() => ReleaseCommand.Run(null);

        /// <summary>
        /// Needs both the built flag and an existing sort-bag button, so a half-built panel reads
        /// as not built.
        /// </summary>
        public static bool PanelBuilt => SlotPanel.Built && SlotPanel.SortBagButton != null;

        /// <summary>
        /// Five values: the panel's x, y, width and height, then 1 when SlotPanel placed it on top
        /// and 0 otherwise.
        /// </summary>
        public static float[] PanelScreenRect()
        {
            Rect r = SlotPanel.ScreenRectOfPanel();
            return new float[] { r.x, r.y, r.width, r.height, SlotPanel.PlacedOnTop ? 1f : 0f };
        }

        public static float[] BagScreenRect()
        {
            var gui = InventoryGui.instance;
            // Four zeros stand for no answer when the inventory GUI does not exist.
            if (gui == null) return new float[4];
            var root = gui.m_player.GetComponentInParent<Canvas>()?.rootCanvas;
            // An overlay canvas maps world points to screen without a camera, so null is passed;
            // any other render mode uses the root canvas's world camera, and a missing root canvas
            // also falls back to null.
            Camera cam = root == null || root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
            Rect r = SlotPanel.BagScreenRect(gui, cam);
            return new float[] { r.x, r.y, r.width, r.height };
        }

        public static string CellBoundsProblem() => SlotPanel.CellBoundsProblem();

        public static bool HintShown(int slot) => SlotPanel.HintShown((Slot)slot);

        /// <summary>The cell's tooltip topic.</summary>
        public static string TooltipTopic(int slot) => SlotPanel.TooltipTopic((Slot)slot);

        /// <summary>A cell's text.</summary>
        public static string CellText(int slot) => SlotPanel.CellText((Slot)slot);

        /// <summary>
        /// The HUD column's slot cells on screen, {x, y, w, h} each, concatenated.
        /// </summary>
        public static float[] HudColumnRects()
        {
            var cells = SlotPanel.HudColumn();
            // Cell i fills indices 4i to 4i+3: three cells give 12 floats, with the third cell at
            // 8 to 11. An empty column gives an empty array.
            var rects = new float[cells.Count * 4];
            for (int i = 0; i < cells.Count; i++)
            {
                rects[4 * i] = cells[i].X;
                rects[4 * i + 1] = cells[i].Y;
                rects[4 * i + 2] = cells[i].W;
                rects[4 * i + 3] = cells[i].H;
            }
            return rects;
        }

        /// <summary>
        /// The chest grid, its cell root and the chest cells the panel works with, {x, y, w, h} each on screen. Empty when no chest grid exists.
        /// </summary>
        public static float[] ChestGridRects()
        {
            var gui = InventoryGui.instance;
            // No GUI or no container grid gives an empty array rather than zeros.
            if (gui == null || gui.m_containerGrid == null) return new float[0];
            var root = gui.m_player.GetComponentInParent<Canvas>()?.rootCanvas;
            Camera cam = root == null || root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
            // One corners buffer is shared by every ToScreen call, so each call overwrites the
            // last one's corners.
            var corners = new Vector3[4];
            Rect ToScreen(RectTransform rt)
            {
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners
                // 0 and 2 are the min and max corners of the screen rect.
                rt.GetWorldCorners(corners);
                Vector2 min = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 max = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            }
            Rect grid = ToScreen((RectTransform)gui.m_containerGrid.transform);
            // Falls back to the whole grid's rect when the grid has no cell root, so the middle
            // four values are never left empty.
            Rect cells = gui.m_containerGrid.m_gridRoot != null ? ToScreen(gui.m_containerGrid.m_gridRoot) : grid;
            Rect chest = SlotPanel.ChestCellsRect(gui, cam);
            // Twelve floats: grid, cell root, then chest cells, four each in that order.
            return new float[]
            {
                grid.x, grid.y, grid.width, grid.height,
                cells.x, cells.y, cells.width, cells.height,
                chest.x, chest.y, chest.width, chest.height
            };
        }

        public static float PanelInheritedAlpha => SlotPanel.InheritedAlpha();

        /// <summary>The name of a slot's hint object. Empty when there is none.</summary>
        public static string HintName(int slot) => SlotHints.For((Slot)slot)?.name ?? "";

        /// <summary>
        /// Sets a static flag on SlotPanel; the hints stay that way until it is set again.
        /// </summary>
        public static void SetHintsHidden(bool hidden) => SlotPanel.HideHintsForTest = hidden;

        /// <summary>
        /// Returns four draw orders: the panel, the highest among the active key-hint graphics, the
        /// dragged item and the current tooltip. int.MinValue marks any of them that does not
        /// exist.
        /// </summary>
        public static int[] DrawOrders()
        {
            var gui = InventoryGui.instance;
            var hints = KeyHints.instance;
            // Starting at int.MinValue lets Math.Max take any real order and leaves MinValue when
            // no hint group is active.
            int hintOrder = int.MinValue;
            if (hints != null)
                foreach (var group in new GameObject[] { hints.m_inventoryHints, hints.m_inventoryWithContainerHints })
                    if (group != null && group.activeInHierarchy)
                        foreach (var g in group.GetComponentsInChildren<Graphic>(false))
                            hintOrder = Math.Max(hintOrder, SlotPanel.DrawOrderOf(g.transform));
            var tip = SlotPanel.CurrentTooltip();
            return new[]
            {
                SlotPanel.PanelDrawOrder,
                hintOrder,
                gui != null && gui.m_dragGo != null ? SlotPanel.DrawOrderOf(gui.m_dragGo.transform) : int.MinValue,
                tip != null ? SlotPanel.DrawOrderOf(tip.transform) : int.MinValue
            };
        }

        /// <summary>The key-hint labels the game draws for the slot panel, {x, y, w, h} on screen, concatenated.</summary>
        public static float[] KeyHintRects()
        {
            var rects = SlotPanel.KeyHintRects();
            // Flattened the same way as HudColumnRects: four floats per label, in list order.
            var flat = new float[rects.Count * 4];
            for (int i = 0; i < rects.Count; i++)
            {
                flat[4 * i] = rects[i].X;
                flat[4 * i + 1] = rects[i].Y;
                flat[4 * i + 2] = rects[i].W;
                flat[4 * i + 3] = rects[i].H;
            }
            return flat;
        }

        /// <summary>Whether the quick-slot bar is shown.</summary>
        public static bool QuickBarShown => QuickBar.Shown;
        /// <summary>What happened to the panel's placement on the last layout, in words.</summary>
        public static string PanelPlacement => SlotPanel.LastPlacement;
        /// <summary>Whether the panel is hidden.</summary>
        public static bool PanelHidden => SlotPanel.Hidden;
        /// <summary>Move the panel away and forget its rest spot, without closing the bag.</summary>
        public static void ScramblePanelForTest() => SlotPanel.ScrambleForTest();
        /// <summary>Forget the rest spot so the next placement measures.</summary>
        public static void ForgetPanelRestForTest() => SlotPanel.ForgetRestForTest();
        /// <summary>Whether the panel was placed at a remembered rest spot.</summary>
        public static bool PanelRecalled => SlotPanel.Recalled;

        /// <summary>
        /// The recipe rows on screen, {x, y, w, h}. {0,0,0,0} when there is no answer.
        /// </summary>
        public static float[] RecipeRowsScreenRect()
        {
            var gui = InventoryGui.instance;
            if (gui == null) return new float[4];
            var root = gui.m_player.GetComponentInParent<Canvas>()?.rootCanvas;
            Camera cam = root == null || root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
            Rect? r = SlotPanel.RecipeRowsRect(gui, cam);
            // Four zeros when SlotPanel finds no recipe rows.
            return r.HasValue ? new float[] { r.Value.x, r.Value.y, r.Value.width, r.Value.height } : new float[4];
        }

        /// <summary>One cell's icon rect {x, y, w, h} on screen.</summary>
        public static float[] IconScreenRect(int slot)
        {
            Rect r = SlotPanel.IconScreenRect((Slot)slot);
            return new float[] { r.x, r.y, r.width, r.height };
        }

        /// <summary>Whether the panel's backing is shown.</summary>
        public static bool PanelBackingShown => SlotPanel.BackingShown;

        public static string Describe()
        {
            // Builds one line such as "active=True storage=True locks=True stacklocks=False". A
            // patch group that is null counts as not applied.
            return "active=" + Plugin.Active
                 + " storage=" + Slots.On
                 + " locks=" + (Plugin.Locks != null && Plugin.Locks.Applied)
                 + " stacklocks=" + (Plugin.StackLocks != null && Plugin.StackLocks.Applied);
        }
    }
}
