/*
 * Shows the quick slots as extra tiles on the HUD hotkey bar, each cloned from the bar's own
 * element prefab under one root object parented to the bar. Plugin calls Update every frame. It
 * finds the bar through Hud and rebuilds the tiles when the bar changes or the root is gone. It
 * hides them while the inventory is open or the setting is off, and otherwise copies each slot
 * item's icon, durability, equipped and queued markers, and stack count into its tile. Use acts on
 * a slot's item. Destroy resets the built state, so the next Update builds the tiles again.
 */
namespace PeldeBex.Baggi
{
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>The three quick slots drawn as tiles on Valheim's own hotkey bar.</summary>
    internal static class QuickBar
    {
        /// <summary>
        /// Tile i shows Quick[i]; Build adds the tiles in that order and Update reads them by the
        /// same index.
        /// </summary>
        private static readonly List<El> _els = new List<El>();
        private static readonly Slot[] Quick = { Slot.Quick1, Slot.Quick2, Slot.Quick3 };

        /// <summary>
        /// The bar the tiles were built under. Update compares it with the current bar to detect a
        /// new HUD.
        /// </summary>
        private static HotkeyBar _builtFor;
        private static Hud _hud;
        private static HotkeyBar _bar;
        private static GameObject _root;

        internal static bool Shown { get { return _root != null && _root.activeSelf; } }

        public static void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            // Clearing _builtFor and _root makes the next Update rebuild; _hud and _bar are kept.
            _builtFor = null;
            _els.Clear();
        }

        private static void Build(HotkeyBar bar)
        {
            Destroy();

            _root = new GameObject("BaggiQuickBar", typeof(RectTransform));
            _root.transform.SetParent(bar.transform, false);

            // Each tile sits at (8 + i) steps plus a quarter step. With a step of 70, tile 0 is at
            // 577.5 and tile 1 at 647.5.
            float step = bar.m_elementSpace;

            for (int i = 0; i < SlotLayout.QuickCount; i++)
            {
                var go = UnityEngine.Object.Instantiate(bar.m_elementPrefab, _root.transform);
                go.transform.localPosition = new Vector3((8 + i) * step + step * 0.25f, 0f, 0f);

                var el = new El
                {
                    Go        = go,
                    Icon      = go.transform.Find("icon").GetComponent<Image>(),
                    Durability = go.transform.Find("durability").GetComponent<GuiBar>(),
                    Amount    = go.transform.Find("amount").GetComponent<TMP_Text>(),
                    Equiped   = go.transform.Find("equiped").gameObject,
                    Queued    = go.transform.Find("queued").gameObject,
                };

                // The key wording is the slot panel's own, so both show the same label.
                go.transform.Find("binding").GetComponent<TMP_Text>().text
                    = ZInput.IsGamepadActive() ? "" : SlotPanel.KeyLabel(Quick[i]);

                // The copied tile is never shown as selected, and a click on it does nothing.
                go.transform.Find("selected").gameObject.SetActive(false);

                var button = go.GetComponent<Button>();
                // A fresh, empty click event replaces whatever listeners the clone carried, so
                // clicking the tile does nothing.
                if (button != null) button.onClick = new Button.ButtonClickedEvent();

                _els.Add(el);
            }

            _builtFor = bar;
        }

        public static void Update(Player player)
        {
            Hud hud = Hud.instance;
            if (hud == null) return;

            // The HotkeyBar is looked up only when the Hud instance changes, including inactive
            // children.
            if (_hud != hud) { _hud = hud; _bar = hud.GetComponentInChildren<HotkeyBar>(true); }
            HotkeyBar bar = _bar;
            if (bar == null) return;

            // Rebuilds when the bar differs from the one built for, or the root was destroyed.
            if (_builtFor != bar || _root == null) Build(bar);

            bool show = Plugin.Cfg.ShowQuickSlotBar.Value && !InventoryGui.IsVisible();
            _root.SetActive(show);
            if (!show) return;

            var inv = player.GetInventory();

            for (int i = 0; i < SlotLayout.QuickCount; i++)
            {
                var el = _els[i];
                var item = Slots.ItemIn(inv, Quick[i]);

                if (item == null)
                {
                    el.Icon.gameObject.SetActive(false);
                    el.Durability.gameObject.SetActive(false);
                    el.Amount.gameObject.SetActive(false);
                    el.Equiped.SetActive(false);
                    el.Queued.SetActive(false);
                    continue;
                }

                el.Icon.gameObject.SetActive(true);
                el.Icon.sprite = item.GetIcon();

                // Shown only for items that wear and are below full. A broken item (durability 0
                // or less) shows a full red bar, while 50 of 100 shows half with the normal
                // colour.
                bool showDurability = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
                el.Durability.gameObject.SetActive(showDurability);
                if (showDurability)
                {
                    el.Durability.SetValue(item.m_durability <= 0f ? 1f : item.GetDurabilityPercentage());

                    if (item.m_durability > 0f) el.Durability.ResetColor();
                    else el.Durability.SetColor(Color.red);
                }

                el.Equiped.SetActive(item.m_equipped);
                el.Queued.SetActive(player.IsEquipActionQueued(item));

                // Only stackable items show a count, for example "12 / 50".
                bool stackable = item.m_shared.m_maxStackSize > 1;
                el.Amount.gameObject.SetActive(stackable);
                if (stackable)
                    el.Amount.text = item.m_stack + " / " + item.m_shared.m_maxStackSize;
            }
        }

        /// <summary>Uses the item in a quick slot, as Valheim does for its own bar keys.</summary>
        public static void Use(Player player, int index)
        {
            // An empty slot does nothing.
            var item = Slots.ItemIn(player.GetInventory(), Quick[index]);
            if (item != null) player.UseItem(null, item, false);
        }

        private sealed class El
        {
            public GameObject Go;
            public Image Icon;
            public GuiBar Durability;
            public TMP_Text Amount;
            public GameObject Equiped;
            public GameObject Queued;
        }
    }
}
