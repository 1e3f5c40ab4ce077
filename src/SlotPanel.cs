using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PeldeBex.Core;

namespace PeldeBex.Baggi
{
    /// <summary>
    /// Builds and feeds the gear/quick-slot panel beside the inventory, and places it where it
    /// covers none of the game's own inventory, crafting or HUD parts.
    /// </summary>
    internal static partial class SlotPanel
    {
        // The nine slots, in panel order.
        private static readonly Slot[,] Layout =
        {
            { Slot.Helmet,    Slot.Cape,     Slot.Utility }, // Head   | Cape  | Belt
            { Slot.Chest,     Slot.Legs,     Slot.Trinket }, // Chest  | Legs  | Trinket
            { Slot.Quick1,    Slot.Quick2,   Slot.Quick3  }, // 1      | 2     | 3
        };

        /// <summary>
        /// One panel cell: its slot, the game element cloned for it, and the content last written
        /// into its texts.
        /// </summary>
        private sealed class Cell
        {
            public Slot Slot;
            public InventoryElement Element;
            public GameObject Go;

            // What the cell showed last time. Text components lay themselves out whenever their
            // string is assigned, even an unchanged one, so Refresh skips cells whose content is
            // the same as before.
            public bool Written;
            public ItemDrop.ItemData Item;
            public int Stack, Quality, Durability;

            /// <summary>
            /// Returns true and records the new content when the item reference, stack, quality or
            /// durability differ from last time. The first call always returns true because Written
            /// starts false. Durability is compared in tenths, rounded: 37.44 and 37.46 become 374
            /// and 375, while two values that round alike count as unchanged. An empty slot is
            /// recorded as null with zeros.
            /// </summary>
            public bool Changed(ItemDrop.ItemData item)
            {
                int stack = item != null ? item.m_stack : 0;
                int quality = item != null ? item.m_quality : 0;
                int durability = item != null ? Mathf.RoundToInt(item.m_durability * 10f) : 0;
                if (Written && ReferenceEquals(item, Item) && stack == Stack && quality == Quality
                    && durability == Durability) return false;
                Written = true;
                Item = item;
                Stack = stack;
                Quality = quality;
                Durability = durability;
                return true;
            }
        }

        // What a placement depended on: the panel is placed again only when one of these changes.
        private struct PlaceKey
        {
            private Box _bag;
            private Box _chest;
            private bool _chestOpen;
            private bool _crafting;
            private bool _info;
            private int _w;
            private int _h;
            private int _rows;
            private float _dx;
            private float _dy;

            /// <summary>
            /// The chest box is taken only while a chest is open and its rect exists; otherwise it
            /// stays default, so two closed-chest keys match on it. Offsets read as zero while the
            /// config is not loaded.
            /// </summary>
            public PlaceKey(Box bag, bool chestOpen, RectTransform container, bool crafting, bool info, Camera cam)
            {
                _bag = bag;
                _chestOpen = chestOpen;
                _crafting = crafting;
                _info = info;
                _chest = chestOpen && container != null ? ToBox(ScreenRect(container, cam)) : default(Box);
                _w = Screen.width;
                _h = Screen.height;
                Container current = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
                _rows = chestOpen && current != null && current.GetInventory() != null
                    ? current.GetInventory().GetHeight() : 0;
                var config = Plugin.Cfg;
                _dx = config != null ? config.PanelOffsetX.Value : 0f;
                _dy = config != null ? config.PanelOffsetY.Value : 0f;
            }

            /// <summary>
            /// Flags, screen size, chest rows and offsets must match exactly; the two boxes need
            /// only be near.
            /// </summary>
            public bool Same(PlaceKey o)
            {
                return _chestOpen == o._chestOpen && _crafting == o._crafting && _info == o._info
                    && _w == o._w && _h == o._h && _rows == o._rows && _dx == o._dx && _dy == o._dy
                    && Near(_bag, o._bag) && Near(_chest, o._chest);
            }

            /// <summary>
            /// Each edge and size may drift by up to half a screen unit, so sub-pixel jitter of the
            /// bag rect does not set off another placement.
            /// </summary>
            private static bool Near(Box a, Box b)
            {
                return Mathf.Abs(a.X - b.X) <= 0.5f && Mathf.Abs(a.Y - b.Y) <= 0.5f
                    && Mathf.Abs(a.W - b.W) <= 0.5f && Mathf.Abs(a.H - b.H) <= 0.5f;
            }
        }

        private static readonly List<Cell> _cells = new List<Cell>();
        internal static readonly Color CellFill = new Color(0.16f, 0.12f, 0.09f, 0.85f);

        private static RectTransform _root;
        private static InventoryGui _builtFor;
        private static TMP_Text _note;
        internal static bool HideHintsForTest;
        private static Canvas _overlay;
        private static GameObject _backing;
        /// <summary>
        /// No shape has this value, so the first ApplyShape after a build always lays the cells
        /// out.
        /// </summary>
        private static PanelShape _shape = (PanelShape)(-1);
        private static float _space, _pad, _buttonW, _buttonH;
        private const float QuickGap = 10f;
        private const float NoteH = 18f;
        private static PlaceKey? _placedKey;
        private static string _lastPlacement;

        internal static string LastPlacement { get; private set; } = "";

        // One shape's size in the panel's local units.
        private static Vector2 SizeOf(PanelShape shape)
        {
            // With S = 70 and P = 12, Block is 234 wide and Wide is 444 wide by 12 + 140 + 10 + 18
            // + 6 = 186 high. Every height ends with the note line and half a pad.
            float S = _space, P = _pad;
            switch (shape)
            {
                case PanelShape.Wide:    return new Vector2(6f * S + 2f * P, P + 2f * S + QuickGap + NoteH + P / 2f);
                case PanelShape.Strip:   return new Vector2(P + 9f * S + QuickGap + 8f + _buttonW + P, P + S + NoteH + P / 2f);
                default:                 return new Vector2(3f * S + 2f * P, P + 3f * S + QuickGap + 6f + _buttonH + NoteH + P / 2f);
            }
        }

        // Each cell's position per shape: gear first (Head | Chest | Legs | Cape | Belt | Trinket),
        // a gap, then the quick slots.
        private static readonly Slot[] GearOrder =
            { Slot.Helmet, Slot.Chest, Slot.Legs, Slot.Cape, Slot.Utility, Slot.Trinket };

        /// <summary>
        /// Positions every cell, the bag's Sort button and the note for one shape. _root,
        /// SortBagButton and _note must already exist. It returns at once when the shape is already
        /// applied, so the layout is redone only when the shape changes.
        /// </summary>
        private static void ApplyShape(PanelShape shape)
        {
            if (shape == _shape) return;
            _shape = shape;
            float S = _space, P = _pad;
            Vector2 size = SizeOf(shape);
            _root.sizeDelta = size;
            var sort = (RectTransform)SortBagButton.transform;
            var noteRT = (RectTransform)_note.transform;

            foreach (Cell c in _cells)
            {
                var rt = (RectTransform)c.Go.transform;
                // gearIndex is -1 for quick slots and quickIndex is -1 for gear, so exactly one of
                // them is used below.
                int gearIndex = Array.IndexOf(GearOrder, c.Slot);
                int quickIndex = c.Slot == Slot.Quick1 ? 0 : c.Slot == Slot.Quick2 ? 1
                    : c.Slot == Slot.Quick3 ? 2 : -1;
                Vector2 pos;
                switch (shape)
                {
                    // Wide: six gear cells in one row, and the three quick cells under the first
                    // three, a QuickGap lower.
                    case PanelShape.Wide:
                        pos = gearIndex >= 0 ? new Vector2(P + gearIndex * S, -P)
                            : new Vector2(P + quickIndex * S, -(P + S + QuickGap));
                        break;
                    // Strip: all nine cells in one row, with the quick cells after the sixth gear
                    // cell and a QuickGap.
                    case PanelShape.Strip:
                        pos = gearIndex >= 0 ? new Vector2(P + gearIndex * S, -P)
                            : new Vector2(P + 6 * S + QuickGap + quickIndex * S, -P);
                        break;
                    default:
                    {
                        // Block: the cell's row and column in Layout. The quick row (row 2) drops
                        // by a further QuickGap.
                        int row = 0, col = 0;
                        for (int r = 0; r < 3; r++)
                        {
                            for (int cc = 0; cc < 3; cc++)
                            {
                                if (Layout[r, cc] == c.Slot) { row = r; col = cc; }
                            }
                        }
                        pos = new Vector2(P + col * S, -(P + row * S + (row == 2 ? QuickGap : 0f)));
                        break;
                    }
                }
                // y is negative because cells hang down from the panel's top-left pivot.
                rt.anchoredPosition = pos;
            }

            // The bag's Sort button and the note line, per shape.
            switch (shape)
            {
                case PanelShape.Wide:
                    // Centred across the three cells beside the quick slots and within their row's
                    // height. With S = 70, P = 12 and a 100-wide button, x = 12 + 210 + 55.
                    sort.anchoredPosition = new Vector2(P + 3 * S + (3 * S - _buttonW) / 2f,
                        -(P + S + QuickGap + (S - _buttonH) / 2f));
                    noteRT.anchoredPosition = new Vector2(P, -(P + 2 * S + QuickGap + 2f));
                    break;
                case PanelShape.Strip:
                    // Right after the ninth cell, with 8 units clear, centred in the row's height.
                    sort.anchoredPosition = new Vector2(P + 9 * S + QuickGap + 8f, -(P + (S - _buttonH) / 2f));
                    noteRT.anchoredPosition = new Vector2(P, -(P + S + 2f));
                    break;
                default:
                    // Centred under the three columns, 6 units below the quick row. Build caps the
                    // button's width at 3 * S, so it fits within the columns.
                    sort.anchoredPosition = new Vector2(P + (3 * S - _buttonW) / 2f, -(P + 3 * S + QuickGap + 6f));
                    noteRT.anchoredPosition = new Vector2(P, -(P + 3 * S + QuickGap + 6f + _buttonH + 2f));
                    break;
            }
            // The note spans the width inside the two pads.
            noteRT.sizeDelta = new Vector2(size.x - 2f * P, NoteH);
        }

        /// <summary>
        /// Turns false as soon as a new InventoryGui instance appears, so Refresh does nothing
        /// until Build runs for it.
        /// </summary>
        public static bool Built =>
            _root != null && _builtFor == InventoryGui.instance;

        public static string Label(Slot slot)
        {
            switch (slot)
            {
                case Slot.Helmet: return "Head";
                case Slot.Chest: return "Chest";
                case Slot.Legs: return "Legs";
                case Slot.Cape: return "Cape";
                case Slot.Utility: return "Belt";
                case Slot.Trinket: return "Trinket";
                default: return "";
            }
        }

        /// <summary>
        /// The text shown on a quick cell: empty for no key, the digit for number-row keys
        /// ("Alpha1" gives "1"), and otherwise the key's enum name.
        /// </summary>
        public static string KeyLabel(Slot slot)
        {
            var c = Plugin.Cfg;
            KeyCode key = slot == Slot.Quick1 ? c.QuickSlot1.Value
                         : slot == Slot.Quick2 ? c.QuickSlot2.Value : c.QuickSlot3.Value;
            switch (key)
            {
                case KeyCode.None: return "";
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                default:
                    string name = key.ToString();
                    return name.StartsWith("Alpha", StringComparison.Ordinal) ? name.Substring(5) : name;
            }
        }

        public static void Build(InventoryGui gui)
        {
            // Starts from nothing, so a second Build does not leave the earlier panel and chest
            // Sort button behind.
            Destroy();

            var bagGrid = gui.m_playerGrid;
            GameObject element = bagGrid.m_elementPrefab;
            float space = bagGrid.m_elementSpace;

            // The panel is a child of the bag panel with its own canvas; its position and scale
            // are applied when it is placed.
            var host = gui.m_player;
            var rootGo = new GameObject("BaggiSlots", typeof(RectTransform));
            _root = rootGo.GetComponent<RectTransform>();
            _root.SetParent(host, false);
            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);
            // Top-left pivot: every later position, for cells and for placements alike, names the
            // panel's top-left corner.
            _root.pivot = new Vector2(0f, 1f);
            var stackAllRT = (RectTransform)gui.m_stackAllButton.transform;
            _space = space;
            _pad = 12f;
            // A rect of 1 or less means the button has not been laid out yet, and 30 by 100 are
            // used instead. The width is capped at three cells so the button fits the Block shape:
            // with S = 30, a 100-wide button shrinks to 90.
            _buttonH = stackAllRT.rect.height > 1f ? stackAllRT.rect.height : 30f;
            _buttonW = Mathf.Min(stackAllRT.rect.width > 1f ? stackAllRT.rect.width : 100f, 3f * space);

            _root.localPosition = Vector3.zero;

            // Its own canvas lets MoveTo lift the panel above the game's other canvases through
            // overrideSorting. A nested canvas needs its own GraphicRaycaster for its cells and
            // button to receive clicks.
            _overlay = rootGo.AddComponent<Canvas>();
            rootGo.AddComponent<GraphicRaycaster>();

            // A copy of the game's own bag backing, so the rows stand apart from whatever is
            // behind them.
            var image = rootGo.AddComponent<Image>();
            var imageSrc = host.GetComponent<Image>();

            if (imageSrc == null)
            {
                // The bag's own background is normally on a child image; copy the first one with
                // a sprite found directly under it instead.
                foreach (var candidate in host.GetComponentsInChildren<Image>(true))
                {
                    if (candidate.transform.parent != host || candidate.sprite == null) continue;
                    imageSrc = candidate;
                    break;
                }
            }

            if (imageSrc != null)
            {
                image.sprite = imageSrc.sprite;
                image.type = imageSrc.type;
                image.color = imageSrc.color;
                image.material = imageSrc.material;
            }
            else image.color = new Color(0f, 0f, 0f, 0.6f);

            // An opaque fill inside the backing, shown only while the panel draws over the game's UI.
            var backingGo = new GameObject("BaggiBacking", typeof(RectTransform));
            backingGo.transform.SetParent(_root, false);
            var backImage = backingGo.AddComponent<Image>();
            backImage.color = new Color(0.06f, 0.045f, 0.035f, 1f);
            backImage.raycastTarget = false;

            // Own group, independent of the bag panel's alpha, and catching no clicks.
            var backGroup = backingGo.AddComponent<CanvasGroup>();
            backGroup.ignoreParentGroups = true;
            backGroup.alpha = 1f;
            backGroup.blocksRaycasts = false;
            backGroup.interactable = false;
            var backRT = (RectTransform)backingGo.transform;
            backRT.anchorMin = Vector2.zero;
            backRT.anchorMax = Vector2.one;
            // Inset by 3 units on each side, inside the backing image's edges.
            backRT.offsetMin = new Vector2(3, 3);
            backRT.offsetMax = new Vector2(-3, -3);
            _backing = backingGo;
            // Off until a placement draws over the game's UI.
            _backing.SetActive(false);

            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    Slot slot = Layout[row, col];
                    // Cells come from the bag grid's own element prefab, so they look and size
                    // like its cells.
                    GameObject go = UnityEngine.Object.Instantiate(element, _root);
                    var rt = (RectTransform)go.transform;
                    rt.anchorMin = new Vector2(0f, 1f);
                    rt.anchorMax = new Vector2(0f, 1f);
                    rt.pivot = new Vector2(0f, 1f);

                    var cellElement = go.GetComponent<InventoryElement>();
                    // Column and row within Layout.
                    cellElement.Initialize(col, row);

                    // The binding text shows each quick slot's key; the gear cells hide it.
                    var binding = go.transform.Find("binding")?.GetComponent<TMP_Text>();
                    if (binding != null)
                    {
                        bool quick = SlotLayout.IsQuick(slot);
                        binding.enabled = quick;
                        binding.text = quick ? KeyLabel(slot) : "";
                        binding.textWrappingMode = TextWrappingModes.NoWrap;
                        if (quick) binding.rectTransform.anchoredPosition += new Vector2(0f, -3f);
                    }

                    // The panel's own handlers replace the element's: left and right presses go
                    // to OnLeft and OnRight.
                    var ui = go.GetComponentInChildren<UIInputHandler>();
                    Slot cellSlot = slot;
                    if (ui != null)
                    {
                        ui.m_onLeftDown = _ => OnLeft(cellSlot);
                        ui.m_onRightDown = _ => OnRight(cellSlot);
                        // Cleared so the element reacts only to the two presses set above.
                        ui.m_onLeftClick = null;
                        ui.m_onLeftUp = null;
                        ui.m_onPointerEnter = null;
                    }

                    // The element's drag callbacks belong to the game grid; OnLeft picks the cell
                    // up and drops onto it instead.
                    var drag = go.GetComponentInChildren<UIDragHandler>();
                    if (drag != null)
                    {
                        drag.m_onBeginDrag = null;
                        drag.m_onEndDrag = null;
                        drag.m_onReleasedOn = null;
                    }

                    // A translucent face behind each cell's contents. Raycast-free, first sibling:
                    // the cell's icon and count text draw over it.
                    var fill = new GameObject("BaggiCellFill", typeof(RectTransform));
                    fill.transform.SetParent(go.transform, false);
                    fill.transform.SetAsFirstSibling();
                    var fillImage = fill.AddComponent<Image>();
                    fillImage.color = CellFill;
                    fillImage.raycastTarget = false;
                    var fillRT = (RectTransform)fill.transform;
                    fillRT.pivot = fillRT.anchorMax = fillRT.anchorMin = new Vector2(0f, 1f);
                    fillRT.anchoredPosition = new Vector2(2f, -2f);
                    // A 2-unit inset on each side: a 70-unit cell gets a 66 by 66 face.
                    fillRT.sizeDelta = new Vector2(space - 4f, space - 4f);

                    // Cells are added row by row, in Layout order.
                    _cells.Add(new Cell { Slot = slot, Element = cellElement, Go = go });
                }
            }

            // Note line, in the weight text's font.
            var noteGo = new GameObject("BaggiNote", typeof(RectTransform));
            noteGo.transform.SetParent(_root, false);
            _note = noteGo.AddComponent<TextMeshProUGUI>();

            var weight = gui.m_weight;

            // Without the weight text or its font, the component keeps its default font.
            if (weight != null && weight.font != null) _note.font = weight.font;
            _note.fontSize = 14f;
            _note.alignment = TextAlignmentOptions.Center;
            _note.color = new Color(1f, 0.85f, 0.5f);
            var noteRT = (RectTransform)noteGo.transform;
            noteRT.pivot = noteRT.anchorMax = noteRT.anchorMin = new Vector2(0f, 1f);

            // The bag's Sort button, positioned by ApplyShape.
            SortBagButton = MakeButton(gui, _root, "Sort", () => Sorting.SortBag());
            var sortRT = (RectTransform)SortBagButton.transform;
            sortRT.pivot = new Vector2(0f, 1f);
            sortRT.anchorMin = sortRT.anchorMax = new Vector2(0f, 1f);
            sortRT.sizeDelta = new Vector2(_buttonW, _buttonH);
            // This runs after the Sort button and the note exist, because ApplyShape positions
            // both. Block is the shape until a placement picks another.
            ApplyShape(PanelShape.Block);

            // The chest's Sort button goes just under the game's stack-all button.
            SortChestButton = MakeButton(gui, gui.m_stackAllButton.transform.parent, "Sort", () => Sorting.SortContainer());
            var sortChestRT = (RectTransform)SortChestButton.transform;
            sortChestRT.anchorMin = stackAllRT.anchorMin;
            sortChestRT.anchorMax = stackAllRT.anchorMax;
            sortChestRT.pivot = stackAllRT.pivot;
            // 6px clear under the stack-all button's own rect. The pivots are equal, so a
            // 30-unit-high stack-all button puts this one 36 units lower.
            sortChestRT.anchoredPosition = stackAllRT.anchoredPosition + new Vector2(0f, -(stackAllRT.rect.height + 6f));

            // Set last, so Built stays false for this gui if any step above throws.
            _builtFor = gui;
            // Hidden until Refresh places it or recalls its spot.
            _root.gameObject.SetActive(false);
            Log.Debug("Slot panel built.");
        }

        /// <summary>
        /// A copy of the stack-all button with its own label and action.
        /// </summary>
        private static Button MakeButton(InventoryGui gui, Transform parent, string text, Action onClick)
        {
            var go = UnityEngine.Object.Instantiate(gui.m_stackAllButton.gameObject, parent);
            go.name = "Baggi" + text;
            var button = go.GetComponent<Button>();
            // A fresh event drops every listener the copy brought along, so a press runs only
            // onClick.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() =>
            {
                // A failing sort is logged instead of being thrown into the UI event system.
                try { onClick(); }
                catch (Exception e) { Log.Error(text + " failed: " + e); }
            });

            foreach (var label in go.GetComponentsInChildren<TMP_Text>(true)) label.text = text;
            foreach (var gamepad in go.GetComponentsInChildren<UIGamePad>(true)) UnityEngine.Object.Destroy(gamepad);
            return button;
        }

        // Baggi's two buttons: the bag's on the panel, the chest's under the stack-all button.
        internal static Button SortBagButton, SortChestButton;

        private static void Place(InventoryGui gui)
        {
            // Screen-space overlay canvases take a null camera in Unity's rect-to-screen
            // conversions; others use their world camera.
            Canvas rootCanvas = gui.m_player.GetComponentInParent<Canvas>()?.rootCanvas;
            Camera cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? rootCanvas.worldCamera : null;
            var screen = new Box(0, 0, Screen.width, Screen.height);

            RectTransform bag = gui.m_player;

            Rect bagRect = BagScreenRect(gui, cam);
            bool chestOpen = ChestOpen(gui);

            // The crafting and info panels, where shown, are further parts to stay off.
            var others = new List<Box>();
            if (Shows(gui, gui.m_crafting)) others.Add(ToBox(ScreenRect(gui.m_crafting, cam)));
            if (Shows(gui, gui.m_info)) others.Add(ToBox(ScreenRect(gui.m_info, cam)));

            // Screen units per local unit of the bag panel: the three shapes at this scale.
            float unit = bag.rect.height > 1f ? ScreenRect(bag, cam).height / bag.rect.height : 1f;
            var candidates = new Box[3];
            for (int i = 0; i < 3; i++)
            {
                // candidates[i] holds the size of shape i, so the shape values must be 0, 1 and 2.
                Vector2 size = SizeOf((PanelShape)i);
                candidates[i] = new Box(0, 0, size.x * unit, size.y * unit);
            }

            // The grids' cells, the Craft button and the recipe rows on display.
            var keepClear = KeepClear(gui, cam, chestOpen);

            Placement choice = PanelPlacer.Choose(screen, ToBox(bagRect),
                chestOpen ? (Box?)ToBox(ScreenRect(gui.m_container, cam)) : null,
                others, candidates, 8f * unit, keepClear, HudColumn());
            var config = Plugin.Cfg;

            if (config != null)
                choice = PanelPlacer.Nudge(choice, config.PanelOffsetX.Value * unit,
                    config.PanelOffsetY.Value * unit, screen);

            // Runs for both outcomes, so a shown panel with no room is hidden and a hidden one
            // returns.
            SetHidden(choice.Hidden, chestOpen);
            if (choice.Hidden)
            {
                Note(choice, bagRect, chestOpen, others, unit, gui, cam);
                return;
            }

            // Shape, then scale, then position. MoveTo sets the top-left pivot, which does not
            // move with size or scale.
            ApplyShape(choice.Shape);

            _root.localScale = new Vector3(choice.Scale, choice.Scale, 1f);
            // Drawn over the game's UI when the placer asks for it, or when the spot overlaps the
            // HUD column or the key hints on screen.
            bool onTop = choice.OnTop;
            if (!onTop)
            {
                foreach (Box r in HudColumn())
                {
                    if (r.Overlaps(choice.Box)) { onTop = true; break; }
                }
            }
            if (!onTop)
            {
                foreach (Box hint in KeyHintRects(chestOpen))
                {
                    if (hint.Overlaps(choice.Box)) { onTop = true; break; }
                }
            }

            // The opaque fill only while drawing over the game's UI.
            if (_backing != null && _backing.activeSelf != onTop) _backing.SetActive(onTop);

            MoveTo(bag, new Vector2(choice.Left, choice.Top), cam, onTop);
            // Holds only the placer's own request, not the HUD and key-hint overlaps added above.
            PlacedOnTop = choice.OnTop;
            Note(choice, bagRect, chestOpen, others, unit, gui, cam);
        }

        // Whether a container is open with its panel shown.
        internal static bool ChestOpen(InventoryGui gui)
        {
            Container container = gui.m_currentContainer;
            return PanelInputs.ChestShown(container != null, container != null && container.IsOwner());
        }

        // Whether the part and each of its parents up to the inventory window are active.
        internal static bool Shows(InventoryGui gui, Component part)
        {
            if (part == null) return false;
            // Checks activeSelf up to, but not including, the inventory window, so the state of
            // the window and its parents does not count.
            for (Transform t = part.transform; t != null && t != gui.transform; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
            }
            return true;
        }

        private static void Note(Placement choice, Rect bagR, bool chestOpen, List<Box> others, float unit, InventoryGui gui, Camera cam)
        {
            // Only a change of this key is logged, so an unchanged placement each frame does not
            // flood the log. LastPlacement is refreshed only then as well.
            string key = choice.Hidden.ToString() + "/" + choice.Shape + "/" + choice.Scale + "/" + choice.Where + "/"
                         + Screen.width + "x" + Screen.height + "/" + chestOpen;
            if (key == _lastPlacement) return;
            _lastPlacement = key;
            LastPlacement = choice.Hidden ? choice.Where : choice.Shape + " at " + choice.Scale.ToString("F2") + " " + choice.Where;
            Log.Debug("Slot panel: " + LastPlacement + " on " + Screen.width + "x" + Screen.height
                + ". bag=" + ToBox(bagR) + (chestOpen ? " chest=" + ToBox(ScreenRect(gui.m_container, cam)) : "")
                + " others=" + string.Join(" ", others.ConvertAll(o => o.ToString()).ToArray())
                + " recipes=" + (RecipeRowsRect(gui, cam) is Rect rows ? ToBox(rows).ToString() : "none") + " unit=" + unit.ToString("F3"));
        }

        // ---- Resting spots: where the panel last sat, per layout ----
        // When the resting spot for the current layout is already known, the panel moves there
        // and no placement scan runs.

        private static readonly Dictionary<string, RestSpot> RestSpots = new Dictionary<string, RestSpot>();
        private static string _versions;
        private static bool _restLoaded, _restFileBad;
        private const string RestFile = "PeldeBex.Baggi.restspots.txt";

        /// <summary>
        /// One key per layout: game build, screen size, canvas scale, chest grid size and the
        /// configured offsets. A spot recorded for one layout never applies to another.
        /// </summary>
        private static string RestKeyFor(InventoryGui gui, Canvas rootCanvas)
        {
            bool chest = ChestOpen(gui);
            var cInv = chest ? gui.m_currentContainer.GetInventory() : null;
            var config = Plugin.Cfg;
            return RestLayouts.Key(Versions(), Screen.width, Screen.height,
                rootCanvas != null ? rootCanvas.scaleFactor : 1f,
                chest, cInv != null ? cInv.GetWidth() : 0, cInv != null ? cInv.GetHeight() : 0,
                config != null ? config.PanelOffsetX.Value : 0f, config != null ? config.PanelOffsetY.Value : 0f);
        }

        private static string Versions()
        {
            // Built once. "?" stands for the game's version when it cannot be read.
            if (_versions != null) return _versions;
            string core;
            try { core = global::Version.GetVersionString(false); }
            catch { core = "?"; }
            return _versions = "1.0.0+" + core;
        }

        private static string RestPath()
        {
            return System.IO.Path.Combine(Paths.CachePath, RestFile);
        }

        private static void LoadRest()
        {
            // Reads at most once per session, even when reading fails.
            if (_restLoaded) return;
            _restLoaded = true;
            try
            {
                string file = RestPath();
                if (!System.IO.File.Exists(file)) return;
                // A corrupt or hostile file must not stall startup nor feed unbounded state in:
                // cap the size, then the count, and stop trusting the file after one read error.
                if (new System.IO.FileInfo(file).Length > RestLayouts.MaxFileBytes)
                {
                    _restFileBad = true;
                    Log.Debug("The panel's resting-spot file is too large; it is ignored.");
                    return;
                }
                string pre = Versions() + "/";
                foreach (string line in System.IO.File.ReadAllLines(file))
                {
                    if (!RestLayouts.TryParse(line, out string key, out RestSpot spot)) continue;
                    if (!key.StartsWith(pre, StringComparison.Ordinal)) continue; // another game build's
                    // At most 200 spots are taken in; later lines are dropped.
                    if (RestSpots.Count >= RestLayouts.MaxEntries) break;
                    RestSpots[key] = spot;
                }
            }
            catch (Exception e)
            {
                // No writes follow, so a file that could not be read is never overwritten.
                _restFileBad = true;
                Log.Debug("Could not read the panel's resting spots; they are kept in memory: " + e.Message);
            }
        }

        /// <summary>
        /// Records where the panel now sits for the key. It must run after Place, so that shape,
        /// scale, position, sorting and backing are the ones just chosen.
        /// </summary>
        private static void Remember(string key)
        {
            LoadRest();
            Vector3 p = _root.localPosition;
            var spot = new RestSpot
            {
                Shape = _shape, Scale = _root.localScale.x, X = p.x, Y = p.y,
                OnTop = _overlay != null && _overlay.overrideSorting,
                Backing = _backing != null && _backing.activeSelf, Hidden = Hidden,
            };
            // An unchanged spot needs no write.
            if (RestSpots.TryGetValue(key, out RestSpot old) && RestLayouts.Same(old, spot)) return;
            // A new layout is dropped once 200 are known; known layouts still update.
            if (!RestSpots.ContainsKey(key) && RestSpots.Count >= RestLayouts.MaxEntries) return;
            RestSpots[key] = spot;
            // After any read or write failure, spots live only in memory.
            if (_restFileBad) return;
            try
            {
                var lines = new List<string>();
                foreach (var kv in RestSpots) lines.Add(RestLayouts.Format(kv.Key, kv.Value));
                System.IO.Directory.CreateDirectory(Paths.CachePath);
                // The whole file is rewritten from memory each time.
                System.IO.File.WriteAllLines(RestPath(), lines.ToArray());
            }
            catch (Exception e)
            {
                _restFileBad = true;
                Log.Debug("Could not save the panel's resting spots; they are kept in memory: " + e.Message);
            }
        }

        // Returns true when this layout was seen before and the panel needs no scan.
        private static bool Recall(string key, InventoryGui gui)
        {
            LoadRest();
            if (!RestSpots.TryGetValue(key, out RestSpot spot)) return false;
            // Set for any remembered layout, hidden ones included. It is cleared when the
            // inventory closes.
            Recalled = true;
            bool chestOpen = ChestOpen(gui);
            if (spot.Hidden) { SetHidden(true, chestOpen); return true; }
            ApplyShape(spot.Shape);
            _root.localScale = new Vector3(spot.Scale, spot.Scale, 1f);
            _root.localPosition = new Vector3(spot.X, spot.Y, 0f);
            if (_backing != null && _backing.activeSelf != spot.Backing) _backing.SetActive(spot.Backing);
            if (_overlay != null && _overlay.overrideSorting != spot.OnTop)
            {
                _overlay.overrideSorting = spot.OnTop;
                // The same order MoveTo uses for drawing over the game's UI.
                if (spot.OnTop) _overlay.sortingOrder = 30000;
            }
            // Shown only after shape, scale, position and sorting are restored, so it never
            // appears at its earlier spot.
            SetHidden(false, chestOpen);
            return true;
        }

        internal static bool Recalled { get; private set; }

        // Tests: forget the resting spot of the current layout so the next placement scans again.
        internal static void ForgetRestForTest()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            LoadRest();
            RestSpots.Remove(RestKeyFor(gui, gui.m_player.GetComponentInParent<Canvas>()?.rootCanvas));
        }

        // True while the bag is moving and no remembered spot covers the layout.
        internal static bool Settling { get; private set; }

        internal static bool Hidden { get; private set; }

        // Hides or shows the panel; when a container leaves it no room, the player is told.
        private static void SetHidden(bool hidden, bool chestOpen)
        {
            // Nothing to do when both the flag and the object already match.
            if (_root == null || (Hidden == hidden && _root.gameObject.activeSelf == !hidden)) return;
            Hidden = hidden;
            _root.gameObject.SetActive(!hidden);
            if (hidden)
            {
                // Any open tooltip is closed along with the panel.
                UITooltip.HideTooltip();
                // Only when a container is open: the bag alone always leaves room for the panel.
                if (chestOpen && Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                        "Gear slots hidden: no room beside this container. Close it to reach them.", 0, null);
                }
            }
        }

        // The bag window's rect, widened by the armour and weight texts' groups when shown.
        internal static Rect BagScreenRect(InventoryGui gui, Camera cam)
        {
            Rect r = ScreenRect(gui.m_player, cam);
            foreach (var part in new TMP_Text[] { gui.m_armor, gui.m_weight })
            {
                if (!Shows(gui, part)) continue;
                // The text's parent group, or the text itself when that parent is the bag panel.
                RectTransform partRT = part.transform.parent as RectTransform;
                // The parent covers the whole group around the text. The text alone is used when
                // it has no RectTransform parent or its parent is the bag panel itself.
                if (partRT == null || partRT == gui.m_player) partRT = part.rectTransform;
                r = Union(r, ScreenRect(partRT, cam));
            }
            return r;
        }

        // Tests: lists cell contents that reach outside their cell's frame.
        internal static string CellBoundsProblem()
        {
            var failures = new List<string>();
            foreach (Cell c in _cells)
            {
                if (c.Go == null) continue;
                InventoryElement e = c.Element;
                // The cell's own frame: local (x, y - space, space, space), widened by half a
                // local unit either side.
                var local = new Vector3(c.Go.transform.localPosition.x, c.Go.transform.localPosition.y - _space, 0f);
                Rect frame = WorldRectOf(_root, new Rect(local.x, local.y, _space, _space));
                // frame.width / _space is world units per local unit, so the margin is half a
                // local unit expressed in world units.
                float margin = 0.5f * (frame.width / _space);
                frame = Rect.MinMaxRect(frame.xMin - margin, frame.yMin - margin, frame.xMax + margin, frame.yMax + margin);
                if (e.m_icon != null && e.m_icon.enabled)
                {
                    Rect reach = WorldRectOf(e.m_icon.transform, ((RectTransform)e.m_icon.transform).rect);
                    if (!Inside(reach, frame)) failures.Add(c.Slot + " picture" + Over(reach, frame));
                }
                foreach (TMP_Text t in new[] { c.Go.transform.Find("binding")?.GetComponent<TMP_Text>(), e.m_quality, e.m_amount })
                {
                    if (t == null || !t.enabled || string.IsNullOrEmpty(t.text)) continue;
                    t.ForceMeshUpdate(); // textBounds is only valid once the layout has run
                    Rect written = WorldRectOf(t.transform, t.textBounds);
                    if (!Inside(written, frame)) failures.Add(c.Slot + " " + t.name + " \"" + t.text + "\"" + Over(written, frame));
                }
            }
            return string.Join("; ", failures.ToArray());
        }

        private static string Over(Rect r, Rect c)
        {
            // How far r reaches past c on each side; zero where it stays inside.
            return " over by L" + Mathf.Max(0f, c.xMin - r.xMin).ToString("F1")
                + " R" + Mathf.Max(0f, r.xMax - c.xMax).ToString("F1")
                + " B" + Mathf.Max(0f, c.yMin - r.yMin).ToString("F1")
                + " T" + Mathf.Max(0f, r.yMax - c.yMax).ToString("F1") + " (world units)";
        }

        private static bool Inside(Rect r, Rect c)
        {
            return r.xMin >= c.xMin && r.xMax <= c.xMax && r.yMin >= c.yMin && r.yMax <= c.yMax;
        }

        // Tests: whether the empty-slot hint is drawn in the slot's cell.
        internal static bool HintShown(Slot slot)
        {
            // True only when the icon is on with the hint's exact sprite and tint. The first cell
            // for the slot decides.
            foreach (Cell c in _cells)
            {
                if (c.Slot == slot)
                    return c.Element.m_icon.enabled && c.Element.m_icon.color == SlotHints.TintFor(slot)
                        && c.Element.m_icon.sprite == SlotHints.For(slot);
            }
            return false;
        }

        internal static Rect IconScreenRect(Slot slot)
        {
            foreach (Cell c in _cells)
            {
                if (c.Slot == slot)
                {
                    Canvas rc = _root.GetComponentInParent<Canvas>()?.rootCanvas;
                    Camera cam = rc != null && rc.renderMode != RenderMode.ScreenSpaceOverlay
                        ? rc.worldCamera : null;
                    return ScreenRect(c.Element.m_icon.rectTransform, cam);
                }
            }
            return Rect.zero;
        }

        internal static string TooltipTopic(Slot slot)
        {
            foreach (Cell c in _cells)
            {
                if (c.Slot == slot) return c.Element.m_tooltip.m_topic;
            }
            return null;
        }

        internal static string CellText(Slot slot)
        {
            foreach (Cell c in _cells)
            {
                if (c.Slot != slot) continue;
                var binding = c.Go.transform.Find("binding")?.GetComponent<TMP_Text>();
                return binding != null && binding.enabled ? binding.text : "";
            }
            return null;
        }

        // A local rect mapped through its transform to world space, so rotation and scaling of
        // the chain are honoured.
        private static Rect WorldRectOf(Transform t, Bounds b) { return WorldRectOf(t, new Rect(b.min.x, b.min.y, b.size.x, b.size.y)); }

        private static Rect WorldRectOf(Transform t, Rect local)
        {
            Vector3 a = t.TransformPoint(new Vector3(local.xMin, local.yMin, 0f));
            Vector3 b = t.TransformPoint(new Vector3(local.xMax, local.yMax, 0f));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        // The HUD's health panel and food icons, where shown, in screen space.
        internal static List<Box> HudColumn()
        {
            var col = new List<Box>();
            Hud hud = Hud.instance;
            if (hud == null) return col;
            Canvas rootCanvas = hud.GetComponentInParent<Canvas>()?.rootCanvas;
            Camera cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? rootCanvas.worldCamera : null;

            // Counted only when active in the hierarchy, not merely active itself.
            if (hud.m_healthPanel != null && hud.m_healthPanel.gameObject.activeInHierarchy)
                col.Add(ToBox(ScreenRect(hud.m_healthPanel, cam)));

            if (hud.m_foodIcons != null)
            {
                foreach (Image icon in hud.m_foodIcons)
                {
                    if (icon != null && icon.gameObject.activeInHierarchy)
                        col.Add(ToBox(ScreenRect(icon.rectTransform, cam)));
                }
            }
            return col;
        }

        // The key-hint strip the game draws while inventory hints are on, as screen rects of its
        // visible graphics. chestOpen names which of the two strips (plain / with-container) is used.
        internal static List<Box> KeyHintRects(bool chestOpen)
        {
            var hints = new List<Box>();
            KeyHints kh = KeyHints.instance;
            // No rects while hints are off or the KeyHints object is inactive.
            if (kh == null || !kh.gameObject.activeInHierarchy || !kh.m_keyHintsEnabled) return hints;
            GameObject strip = chestOpen ? kh.m_inventoryWithContainerHints : kh.m_inventoryHints;
            if (strip == null) return hints;
            Canvas stripCanvas = strip.GetComponentInParent<Canvas>(true)?.rootCanvas;
            Camera cam = stripCanvas != null && stripCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? stripCanvas.worldCamera : null;
            foreach (RectTransform rt in strip.GetComponentsInChildren<RectTransform>(true))
            {
                // The strip itself and transforms without a graphic draw nothing of their own.
                if (rt == strip.transform || rt.GetComponent<Graphic>() == null) continue;
                // Only those active themselves and through their parents up to the strip.
                bool visible = true;
                for (Transform t = rt.transform; t != null && t != strip.transform; t = t.parent)
                {
                    if (!t.gameObject.activeSelf) { visible = false; break; }
                }
                if (visible) hints.Add(ToBox(ScreenRect(rt, cam)));
            }
            return hints;
        }

        // Whichever strip is currently active.
        internal static List<Box> KeyHintRects()
        {
            KeyHints kh = KeyHints.instance;
            // The with-container strip is picked only while it is active in the hierarchy.
            return KeyHintRects(kh != null && kh.m_inventoryWithContainerHints != null && kh.m_inventoryWithContainerHints.activeInHierarchy);
        }

        // UITooltip's static tooltip instance, read by reflection.
        private static readonly FieldInfo TooltipField =
            typeof(UITooltip).GetField("m_tooltip", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Null when the field is not found or holds no GameObject.
        /// </summary>
        internal static GameObject CurrentTooltip() { return TooltipField?.GetValue(null) as GameObject; }

        // While the panel sorts above the game's UI, the dragged item and the tooltip are kept
        // above it.
        private static void KeepDragAndTooltipAbove(InventoryGui gui)
        {
            // Only needed while the panel's canvas overrides sorting.
            if (_overlay == null || !_overlay.overrideSorting) return;
            foreach (GameObject go in new[] { gui.m_dragGo, CurrentTooltip() })
            {
                if (go == null) continue;
                if (go.transform.IsChildOf(_root)) continue; // one owned by this panel's own canvas
                // A dragged item or tooltip without a canvas gets one, so it can sort on its own.
                Canvas c = go.GetComponent<Canvas>() ?? go.AddComponent<Canvas>();
                // Raised to one above the panel (30001 against 30000) only when not already above
                // it.
                if (!c.overrideSorting || c.sortingOrder <= _overlay.sortingOrder)
                {
                    c.overrideSorting = true;
                    c.sortingOrder = _overlay.sortingOrder + 1;
                }
            }
        }

        // Where a transform draws: the order of its nearest canvas that overrides sorting or is
        // a root canvas. int.MinValue when there is none.
        internal static int DrawOrderOf(Transform t)
        {
            if (t == null) return int.MinValue;
            Canvas c = t.GetComponentInParent<Canvas>(true);
            // A canvas that neither overrides sorting nor is a root draws in its parent's order,
            // so the search climbs past it.
            while (c != null && !c.overrideSorting && !c.isRootCanvas)
                c = c.transform.parent != null ? c.transform.parent.GetComponentInParent<Canvas>(true) : null;
            return c != null ? c.sortingOrder : int.MinValue;
        }

        internal static int PanelDrawOrder => _root == null ? int.MinValue : DrawOrderOf(_root);

        // Product of the CanvasGroup alphas above the panel, up to the first group that ignores
        // its parents.
        internal static float InheritedAlpha()
        {
            // Zero when the panel does not exist.
            if (_root == null) return 0f;
            float a = 1f;
            for (Transform t = _root.parent; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g == null) continue;
                // Alphas multiply: groups at 0.5 and 0.8 give 0.4. The walk stops at the first
                // group that ignores its parents.
                a *= g.alpha;
                if (g.ignoreParentGroups) break;
            }
            return a;
        }

        internal static bool BackingShown => _backing != null && _backing.activeSelf;

        // The container's cells on screen, narrowed to the grid root's horizontal extent.
        internal static Rect ChestCellsRect(InventoryGui gui, Camera cam)
        {
            InventoryGrid grid = gui.m_containerGrid;
            var panelRect = (RectTransform)grid.transform;
            Rect r = ScreenRect(panelRect, cam);

            Inventory cInv = gui.m_currentContainer != null ? gui.m_currentContainer.GetInventory() : null;

            // The unnarrowed grid rect when there is no container inventory or the grid is not
            // laid out.
            if (cInv == null || panelRect.rect.height <= 1f) return r;

            float left = r.xMin, right = r.xMax;
            if (grid.m_gridRoot != null)
            {
                Rect vp = ScreenRect(grid.m_gridRoot, cam);
                // Narrowed only when the grid root and the grid overlap horizontally.
                float l2 = Mathf.Max(r.xMin, vp.xMin), r2 = Mathf.Min(r.xMax, vp.xMax);
                if (r2 > l2) { left = l2; right = r2; }
            }
            // Element spacing in screen units: 70 local units on a grid 280 high drawn 210 pixels
            // high give 52.5.
            float elementScreen = grid.m_elementSpace * r.height / panelRect.rect.height;
            Box cells = PanelInputs.ChestCells(new Box(r.x, r.y, r.width, r.height),
                left, right - left, cInv.GetHeight(), elementScreen);
            return new Rect(cells.X, cells.Y, cells.W, cells.H);
        }

        // The container grid's rect clipped to its grid root.
        internal static Rect ChestRowsDrawnRect(InventoryGui gui, Camera cam)
        {
            InventoryGrid grid = gui.m_containerGrid;
            Rect cells = ScreenRect((RectTransform)grid.transform, cam);
            if (grid.m_gridRoot == null) return cells;
            Rect view = ScreenRect(grid.m_gridRoot, cam);
            float l = Mathf.Max(cells.xMin, view.xMin), t = Mathf.Max(cells.yMin, view.yMin);
            float r = Mathf.Min(cells.xMax, view.xMax), b = Mathf.Min(cells.yMax, view.yMax);
            // Falls back to the whole grid when it and its grid root do not overlap.
            return r > l && b > t ? Rect.MinMaxRect(l, t, r, b) : cells;
        }

        // Tests: move the panel to its parent's origin and show it.
        internal static void ScrambleForTest()
        {
            if (_root == null) return;
            _root.localPosition = Vector3.zero;
            Hidden = false;
            _root.gameObject.SetActive(true);
        }

        internal static List<Box> KeepClear(InventoryGui gui, Camera cam, bool chestOpen)
        {
            var keepClear = new List<Box>();
            // The bag grid always, the chest cells while a chest is open, the Craft button while
            // shown, and the recipe rows when any are visible.
            if (gui.m_playerGrid != null) keepClear.Add(ToBox(ScreenRect((RectTransform)gui.m_playerGrid.transform, cam)));
            if (chestOpen && gui.m_containerGrid != null) keepClear.Add(ToBox(ChestCellsRect(gui, cam)));
            if (Shows(gui, gui.m_craftButton)) keepClear.Add(ToBox(ScreenRect((RectTransform)gui.m_craftButton.transform, cam)));
            Rect? rows = RecipeRowsRect(gui, cam);
            if (rows is Rect recipeRows) keepClear.Add(ToBox(recipeRows));
            return keepClear;
        }

        // The recipe rows on display: the list, or the mask that clips it, limited to the
        // crafting panel. Null when none are shown.
        internal static Rect? RecipeRowsRect(InventoryGui gui, Camera cam)
        {
            RectTransform list = gui.m_recipeListRoot;
            if (list == null || !Shows(gui, gui.m_crafting) || !Shows(gui, list)) return null;
            Rect panelR = ScreenRect(gui.m_crafting, cam);
            RectTransform clip = null;
            // The nearest mask between the list and the crafting panel; the panel itself is not
            // checked.
            for (Transform t = list.parent; t != null && t != gui.m_crafting.transform; t = t.parent)
            {
                if (t.GetComponent<RectMask2D>() != null || t.GetComponent<Mask>() != null)
                {
                    clip = t as RectTransform;
                    break;
                }
            }
            Rect rowsR = ScreenRect(clip != null ? clip : list, cam);
            Rect visible = Rect.MinMaxRect(Mathf.Max(rowsR.xMin, panelR.xMin), Mathf.Max(rowsR.yMin, panelR.yMin),
                Mathf.Min(rowsR.xMax, panelR.xMax), Mathf.Min(rowsR.yMax, panelR.yMax));
            // Null when the rows lie wholly outside the crafting panel.
            if (visible.width <= 0f || visible.height <= 0f) return null;
            return visible;
        }

        private static Box ToBox(Rect r) { return new Box(r.x, r.y, r.width, r.height); }

        // Unity's own world-corner maths: robust under any ancestor transform.
        private static readonly Vector3[] _corners = new Vector3[4];

        /// <summary>
        /// Puts the panel's top-left corner at a screen point, expressed in the parent's local
        /// space.
        /// </summary>
        private static void MoveTo(RectTransform parent, Vector2 screenTopLeft, Camera cam, bool onTop)
        {
            // Local positions are relative to the panel's pivot, which is its top-left corner.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenTopLeft, cam,
                    out Vector2 local))
            {
                // The panel stays where it was when the point cannot be mapped onto the parent's
                // plane.
                _root.localPosition = new Vector3(local.x, local.y, 0f);
            }

            if (_overlay == null) return;
            if (_overlay.overrideSorting != onTop)
            {
                // On top: out of the bag panel's draw order, above the game's other canvases.
                _overlay.overrideSorting = onTop;
                // Switching off leaves sortingOrder as it was; it has no effect while
                // overrideSorting is false.
                if (onTop) _overlay.sortingOrder = 30000;
            }
        }

        // Whether the chosen placement asked to draw over the game's UI.
        internal static bool PlacedOnTop { get; private set; }

        internal static Rect ScreenRectOfPanel()
        {
            if (_root == null) return Rect.zero;
            Canvas rootCanvas = _root.GetComponentInParent<Canvas>()?.rootCanvas;
            Camera cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? rootCanvas.worldCamera : null;
            return ScreenRect(_root, cam);
        }

        private static Rect ScreenRect(RectTransform rt, Camera cam)
        {
            // _corners is shared, and both corners are read out before any other ScreenRect call
            // can overwrite it.
            rt.GetWorldCorners(_corners);
            // corners: 0 bottom-left, 2 top-right, in Unity's bottom-left origin.
            Vector2 c0 = RectTransformUtility.WorldToScreenPoint(cam, _corners[0]);
            Vector2 c2 = RectTransformUtility.WorldToScreenPoint(cam, _corners[2]);
            // Min and max of both corners, so the rect comes out the right way round whatever the
            // camera does.
            return Rect.MinMaxRect(Mathf.Min(c0.x, c2.x), Mathf.Min(c0.y, c2.y),
                Mathf.Max(c0.x, c2.x), Mathf.Max(c0.y, c2.y));
        }

        private static Rect Union(Rect a, Rect b)
        {
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }

        // Removes the panel and the chest's Sort button; Build makes them again.
        public static void Destroy()
        {
            // Unity destroys objects at the end of the frame, but the fields are cleared now so
            // Built turns false at once. The bag's Sort button is a child of the panel and goes
            // with it.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            if (SortChestButton != null) UnityEngine.Object.Destroy(SortChestButton.gameObject);
            _root = null;
            _overlay = null;
            _backing = null;
            _shape = (PanelShape)(-1);
            _lastPlacement = null;
            Hidden = false;
            // Cleared so the next Build starts a fresh placement, with no earlier bag rect, key,
            // shape or log line carried over.
            _previousBag = null;
            _placedKey = null;
            Settling = false;
            _builtFor = null;
            _cells.Clear();
            SortChestButton = null;
            SortBagButton = null;
        }

        // Last known bag window rect, for detecting the open animation's settle. Null when the
        // bag is closed (a reopen starts over).
        private static Box? _previousBag;

        /// <summary>
        /// Places the panel once the bag has settled, then writes every cell's content and the
        /// note.
        /// </summary>
        public static void Refresh(InventoryGui gui, Player player)
        {
            if (!Built) return;

            if (PanelInputs.ShouldPlace(gui.m_animator != null && gui.m_animator.GetBool("visible")))
            {
                Canvas rootCanvas = gui.m_player.GetComponentInParent<Canvas>()?.rootCanvas;
                Camera cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? rootCanvas.worldCamera : null;
                var bag = ToBox(BagScreenRect(gui, cam));

                // Placed only once the bag has stopped moving.
                bool atRest = PanelInputs.AtRest(_previousBag, bag,
                    gui.m_animator.IsInTransition(0));
                // Stored for the next call. The first call after opening compares against null.
                _previousBag = bag;
                if (atRest)
                {
                    bool chestOpen = ChestOpen(gui);
                    RectTransform container = gui.m_container;
                    bool crafting = Shows(gui, gui.m_crafting);
                    bool info = Shows(gui, gui.m_info);
                    var key = new PlaceKey(bag, chestOpen, container, crafting, info, cam);
                    // Placed again when nothing has been placed yet, when a placement input
                    // changed, or when the panel was switched off while moving without being
                    // hidden.
                    if (_placedKey == null || !_placedKey.Value.Same(key)
                        || (!_root.gameObject.activeSelf && !Hidden))
                    {
                        // Remember runs right after this, so it stores the spot just chosen.
                        Place(gui);
                        _placedKey = key;
                        // Remember the settled placement for this layout.
                        Remember(RestKeyFor(gui, rootCanvas));
                    }
                    Settling = false;
                }
                else
                {
                    // Cleared so the first call at rest places again.
                    _placedKey = null;
                    // A layout seen before moves straight there; the scan runs once per layout.
                    bool known = Recall(RestKeyFor(gui, rootCanvas), gui);
                    // Kept out of sight while moving into an unknown layout, instead of showing at
                    // its old spot.
                    if (!known && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                    Settling = !known;
                }
            }
            else
            {
                // Reset on close, so a reopen waits for the bag to settle and recalls afresh.
                _previousBag = null;
                _placedKey = null;
                Recalled = false;
            }

            KeepDragAndTooltipAbove(gui);

            Inventory inv = player.GetInventory();
            ItemDrop.ItemData drag = gui.m_dragItem;
            foreach (Cell c in _cells)
            {
                InventoryElement e = c.Element;
                Slot slot = c.Slot;
                ItemDrop.ItemData item = Slots.ItemIn(inv, slot);

                if (item == null)
                {
                    // Only gear cells show a hint picture; empty quick cells stay blank.
                    Sprite hint = SlotLayout.IsGear(slot) && !HideHintsForTest
                        ? SlotHints.For(slot) : null;
                    e.m_icon.enabled = hint != null;
                    if (hint != null)
                    {
                        e.m_icon.sprite = hint;
                        e.m_icon.color = SlotHints.TintFor(slot);
                    }
                    e.m_durability.gameObject.SetActive(false);
                    e.m_amount.enabled = false;
                    e.m_quality.enabled = false;
                    e.m_equiped.enabled = false;
                    e.m_queued.enabled = false;
                    e.m_noteleport.enabled = false;
                    e.m_food.enabled = false;
                    // A lock mark left by an item that has gone is taken off.
                    LockMark.Show(e, false);
                    // Tooltip texts are rewritten only when the cell's content changed.
                    if (c.Changed(null))
                    {
                        e.m_tooltip.m_text = SlotLayout.IsGear(slot)
                            ? "Empty. Equip a piece to wear it here."
                            : "Empty. Drop an item here to use it with its key.";
                        e.m_tooltip.m_topic = SlotLayout.IsGear(slot) ? Label(slot) + " slot" : "Quick slot " + KeyLabel(slot);
                    }
                }
                else
                {
                    e.m_icon.enabled = true;
                    e.m_icon.sprite = item.GetIcon();
                    bool dimmed = SlotLayout.IsGear(slot) && !item.m_equipped;
                    // Grey while the item is being dragged. Gear that sits in its slot unequipped
                    // shows at 45% alpha.
                    e.m_icon.color = ReferenceEquals(item, drag) ? Color.grey
                        : dimmed ? new Color(1f, 1f, 1f, 0.45f) : Color.white;

                    // The bar shows only below full durability.
                    bool showDurability = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
                    e.m_durability.gameObject.SetActive(showDurability);
                    if (showDurability)
                    {
                        if (item.m_durability <= 0f)
                        {
                            e.m_durability.SetValue(1f);
                            // At zero durability the bar blinks red: sin(10t) is positive for half
                            // of each period of about 0.63 seconds.
                            bool flash = Mathf.Sin(Time.time * 10f) > 0f;
                            e.m_durability.SetColor(flash ? Color.red : new Color(0f, 0f, 0f, 0f));
                        }
                        else
                        {
                            e.m_durability.SetValue(item.GetDurabilityPercentage());
                            e.m_durability.ResetColor();
                        }
                    }

                    e.m_equiped.enabled = SlotLayout.IsQuick(slot) && item.m_equipped;
                    e.m_queued.enabled = player.IsEquipActionQueued(item);
                    e.m_noteleport.enabled = !item.m_shared.m_teleportable
                        && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
                    e.m_food.enabled = false;
                    e.m_quality.enabled = item.m_shared.m_maxQuality > 1;
                    e.m_amount.enabled = item.m_shared.m_maxStackSize > 1;

                    // Quality and count texts are written only on a change, as in "12/50" for 12
                    // of a 50-stack.
                    if (c.Changed(item))
                    {
                        if (e.m_quality.enabled) e.m_quality.text = item.m_quality.ToString();
                        if (e.m_amount.enabled)
                            e.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
                        e.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(), gui.m_playerGrid.m_tooltipAnchor, default(Vector2));
                    }
                    // The lock mark over a locked item's cell.
                    LockMark.Show(e, LockData.IsLocked(item.m_customData));
                }
            }

            // With 5 items in the slots and 3 free bag cells, the note reads short by 2; it is
            // blank when enough cells are free.
            if (_note != null && Time.frameCount % 15 == 0)
            {
                // Every fifteenth frame: how many bag cells are missing to take the slots' items back.
                int needed = SlotRules.CountInSlots(Slots.Wrap(inv));
                int freeCells = Slots.FreeCells(inv);
                _note.text = needed > freeCells ? "Bag short by " + (needed - freeCells) + " to remove Baggi" : "";
            }

            // Shown whenever the gui has a current container.
            if (SortChestButton != null) SortChestButton.gameObject.SetActive(gui.m_currentContainer != null);
        }
    }
}
