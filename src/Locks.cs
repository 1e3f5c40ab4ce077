using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PeldeBex.Core;

namespace PeldeBex.Baggi
{
    /// <summary>
    /// Locking by click and the messages it shows to the player.
    /// </summary>
    internal static class Locks
    {
        internal static string LastToggle;

        public static bool ModifierHeld()
        {
            KeyCode m = Plugin.Cfg.LockModifier.Value;
            // KeyCode.None turns locking by click off completely.
            if (m == KeyCode.None)
                return false;
            if (ZInput.GetKey(m, false))
                return true;
            // Right alt counts as alt.
            return m == KeyCode.LeftAlt && ZInput.GetKey(KeyCode.RightAlt, false);
        }

        /// <summary>Flips the lock on one item and tells the player.</summary>
        public static void Toggle(ItemDrop.ItemData item)
        {
            if (item == null)
                return;
            // An item may have no CustomData yet; one is made so the toggle has somewhere to write
            // the key.
            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();
            bool now = LockData.Toggle(item.m_customData);
            // The player sees the localized name. LastToggle keeps the raw m_name, so it reads the
            // same in every language.
            string name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            Slots.Tell((now ? "Locked " : "Unlocked ") + name);
            LastToggle = (now ? "locked " : "unlocked ") + item.m_shared.m_name;
            Inventory inv = Slots.LocalInventory;
            // Only the local inventory is marked changed, and only when it holds this item.
            if (inv != null && inv.ContainsItem(item))
                Slots.Changed(inv);
        }
    }

    /// <summary>
    /// The lock mark drawn on a locked item's cell.
    /// </summary>
    internal static class LockMark
    {
        /// <summary>
        /// Built on the first show and shared by every mark.
        /// </summary>
        private static Sprite _sprite;

        private static Sprite MakeSprite()
        {
            // A closed padlock: a body with a hoop arched over its top.
            const int N = 16;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false);
            // Point filtering keeps the 16x16 pixels sharp when the image is scaled.
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            var clear = new Color(0f, 0f, 0f, 0f);
            var gold = new Color(0.96f, 0.76f, 0.37f, 1f);
            var dark = new Color(0.07f, 0.09f, 0.10f, 1f);
            // Every pixel starts transparent, so only the drawn shapes show.
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    t.SetPixel(x, y, clear);
            // The body: a 12-wide, 8-tall block with its outline darker than the fill.
            for (int y = 1; y <= 8; y++)
                for (int x = 2; x <= 13; x++)
                    t.SetPixel(x, y, (y == 1 || y == 8 || x == 2 || x == 13) ? dark : gold);
            // The keyhole: a small dark block in the middle of the body.
            t.SetPixel(7, 4, dark); t.SetPixel(8, 4, dark);
            t.SetPixel(7, 5, dark); t.SetPixel(8, 5, dark);
            t.SetPixel(7, 3, dark); t.SetPixel(8, 3, dark);
            // The shackle: two posts rising from the body, joined across the top, clear inside so it reads as a loop and not a lid.
            for (int y = 9; y <= 13; y++)
            {
                t.SetPixel(4, y, dark); t.SetPixel(5, y, gold);
                t.SetPixel(10, y, gold); t.SetPixel(11, y, dark);
            }
            for (int x = 5; x <= 10; x++)
            {
                t.SetPixel(x, 14, dark);
                t.SetPixel(x, 13, gold);
            }
            for (int x = 6; x <= 9; x++) t.SetPixel(x, 12, clear);
            t.Apply();
            // The pivot is at the centre and the sprite uses 100 pixels per unit.
            return Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>The mark's own name, so a second show or hide finds it instead of making another.</summary>
        private const string MarkName = "BaggiLock";

        /// <summary>Adds or removes the lock mark on one element.</summary>
        public static void Show(InventoryElement element, bool on)
        {
            // The lookup is by name, so repeated calls reuse one mark per cell instead of stacking
            // new ones.
            var old = element.transform.Find(MarkName);
            if (!on)
            {
                // The mark is hidden, not destroyed, so the next show turns the same object back
                // on.
                if (old != null)
                    old.gameObject.SetActive(false);
                return;
            }
            if (old == null)
            {
                if (_sprite == null)
                    _sprite = MakeSprite();
                var go = new GameObject(MarkName, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(element.transform, false);
                var rt = (RectTransform)go.transform;
                // Anchored and pivoted on the cell's top-right corner, then inset 3 units in each
                // direction.
                var corner = new Vector2(1f, 1f);
                rt.anchorMax = corner;
                rt.anchorMin = corner;
                rt.pivot = corner;
                rt.sizeDelta = new Vector2(16f, 16f);
                rt.anchoredPosition = new Vector2(-3f, -3f);
                var image = go.GetComponent<Image>();
                image.sprite = _sprite;
                // Clicks pass through the mark to the cell under it.
                image.raycastTarget = false;
                old = go.transform;
            }
            old.gameObject.SetActive(true);
            // Moved to the end of the children so it draws above the cell's icon and text.
            old.SetAsLastSibling();
        }
    }

    /// <summary>A modifier-click toggles a lock; every draw keeps the marks in step.</summary>
    internal static class LockPatches
    {
        public static readonly Type[] All =
        {
            typeof(LockClick),
            typeof(LockDraw)
        };

        [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
        internal static class LockClick
        {
            private static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
            {
                // When the plugin is inactive or the modifier is not held, the game's click runs
                // untouched. Returning false later skips the original, so a toggle uses up the
                // click.
                if (!Plugin.Active || !Locks.ModifierHeld())
                    return true;
                try
                {
                    Inventory inv = __instance.GetInventory();
                    // Only the local inventory can be locked, and never while an item is being
                    // dragged.
                    if (!Slots.IsLocal(inv) || InventoryGui.instance == null || InventoryGui.instance.m_dragGo != null)
                        return true;
                    Vector2i p = __instance.GetButtonPos(clickHandler.gameObject);
                    ItemDrop.ItemData item = inv.GetItemAt(p.x, p.y);
                    if (item == null)
                        return true;
                    Locks.Toggle(item);
                    return false;
                }
                catch (Exception e)
                {
                    // The warning is logged once per session, and the click falls through to the
                    // game.
                    Faults.Once("lock click", "Alt-click to lock failed; the click did what the game does. " + e.Message);
                    return true;
                }
            }
        }

        /// <summary>After every draw, the locked cells carry the mark and the rest do not.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        internal static class LockDraw
        {
            /// <summary>Switched off once drawing has failed too often in a row.</summary>
            private static bool _off;
            /// <summary>
            /// One set is reused and cleared on each draw instead of being allocated every frame.
            /// </summary>
            private static readonly HashSet<int> Locked = new HashSet<int>();

            private static void Postfix(InventoryGrid __instance)
            {
                if (!Plugin.Active || _off)
                    return;
                try
                {
                    Inventory inv = __instance.m_inventory;
                    if (inv == null)
                        return;
                    int width = inv.GetWidth();
                    Locked.Clear();
                    foreach (ItemDrop.ItemData item in inv.GetAllItems())
                        if (item.m_gridPos.x >= 0 && item.m_gridPos.x < width && item.m_gridPos.y >= 0
                            && LockData.IsLocked(item.m_customData))
                            Locked.Add(item.m_gridPos.y * width + item.m_gridPos.x);
                    List<InventoryElement> elements = __instance.m_elements;
                    for (int i = 0; i < elements.Count; i++)
                        LockMark.Show(elements[i], Locked.Contains(i));
                    // A successful draw resets the failure streak.
                    Faults.Worked("Lock marks");
                }
                catch (Exception e)
                {
                    // After the limit of failures in a row, marks stop for the session. Marks
                    // already on screen stay as last drawn.
                    _off = Faults.Failed("Lock marks", "Drawing the lock marks failed; locked items are still locked. " + e.Message);
                }
            }
        }
    }
}
