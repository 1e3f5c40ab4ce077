// The stand-in game's world and its start: the inventory screen, HUD and item database on a
// screen-space canvas, the plug-in loaded as BepInEx loads it, the player spawned (and loaded
// from the game folder), and the player's typed actions. The start and the tests build this same
// world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

namespace StandIn
{
    public sealed class World
    {
        public Canvas Canvas;
        public InventoryGui Gui;
        public Player Player;
        public BaseUnityPlugin Plugin;
        public Container Chest;
        private int _logShown, _messagesShown;

        /// <summary>Builds the world in the game folder, loads the plug-in, runs its first frame and spawns the player.</summary>
        public static World Start(string folder, bool batchMode, IEnumerable<string> otherPlugins, int screenW = 1920, int screenH = 1080)
        {
            Paths.GameRootPath = Path.GetFullPath(folder);
            // In Unity, Application.isBatchMode is read-only and comes from the -batchmode flag.
            // This stub lets the start set it.
            Application.isBatchMode = batchMode;
            // Unity's Screen.width and Screen.height are read-only and change through
            // Screen.SetResolution. This stub takes them as plain assignments.
            Screen.width = screenW;
            Screen.height = screenH;
            Player.m_saveFile = Path.Combine(Paths.GameRootPath, "characters", "player.chr");
            foreach (string guid in otherPlugins)
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };

            var w = new World();
            w.Build();
            var manager = Chainloader.Load(Assembly.Load("PeldeBex.Baggi"));
            w.Plugin = manager.GetComponent<BaseUnityPlugin>();
            Engine.RunFrame();
            w.Spawn();
            return w;
        }

        // ---- The scene ----

        private static GameObject Ui(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            if (parent != null) rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return go;
        }

        private static GameObject Stretch(string name, Transform parent)
        {
            var go = Ui(name, parent, Vector2.zero, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            ((RectTransform)go.transform).anchorMax = Vector2.one;
            return go;
        }

        private static T Text<T>(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, TextAlignmentOptions align, float fontSize, string text = "") where T : TMP_Text
        {
            var t = Ui(name, parent, anchor, anchor, pos, size).AddComponent<T>();
            t.alignment = align;
            t.fontSize = fontSize;
            t.text = text;
            return t;
        }

        private static Image Img(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            return Ui(name, parent, anchor, anchor, pos, size).AddComponent<Image>();
        }

        private static readonly Vector2 TopLeft = new Vector2(0f, 1f), TopRight = new Vector2(1f, 1f),
            BottomLeft = Vector2.zero, BottomRight = new Vector2(1f, 0f), Middle = new Vector2(0.5f, 0.5f), TopMiddle = new Vector2(0.5f, 1f);

        /// <summary>A grid cell as the game draws it, 64 units square on a 70-unit step.</summary>
        private static GameObject ElementPrefab()
        {
            var go = Ui("InventoryElement", null, TopLeft, TopLeft, Vector2.zero, new Vector2(64f, 64f));
            var t = go.transform;
            var e = go.AddComponent<InventoryElement>();
            go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            e.m_icon = Img("icon", t, Middle, Vector2.zero, new Vector2(48f, 48f));
            e.m_durability = Ui("durability", t, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 4f), new Vector2(52f, 5f)).AddComponent<GuiBar>();
            e.m_amount = Text<TextMeshProUGUI>("amount", t, BottomRight, new Vector2(-3f, 3f), new Vector2(58f, 16f), TextAlignmentOptions.BottomRight, 14f);
            e.m_quality = Text<TextMeshProUGUI>("quality", t, TopRight, new Vector2(-3f, -3f), new Vector2(20f, 16f), TextAlignmentOptions.TopRight, 14f);
            e.m_equiped = Img("equiped", t, BottomLeft, new Vector2(2f, 2f), new Vector2(10f, 10f));
            e.m_queued = Img("queued", t, BottomLeft, new Vector2(14f, 2f), new Vector2(10f, 10f));
            e.m_noteleport = Img("noteleport", t, TopLeft, new Vector2(2f, -2f), new Vector2(12f, 12f));
            e.m_food = Img("foodicon", t, TopLeft, new Vector2(16f, -2f), new Vector2(12f, 12f));
            Text<TextMeshProUGUI>("binding", t, TopLeft, new Vector2(4f, -3f), new Vector2(20f, 14f), TextAlignmentOptions.TopLeft, 12f);
            e.m_tooltip = go.AddComponent<UITooltip>();
            go.AddComponent<UIInputHandler>();
            go.AddComponent<UIDragHandler>();
            return go;
        }

        private static GameObject HotkeyPrefab()
        {
            var go = Ui("HotkeyElement", null, TopLeft, TopLeft, Vector2.zero, new Vector2(64f, 64f));
            var t = go.transform;
            Img("icon", t, Middle, Vector2.zero, new Vector2(48f, 48f));
            Ui("durability", t, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 4f), new Vector2(52f, 5f)).AddComponent<GuiBar>();
            Text<TextMeshProUGUI>("amount", t, BottomRight, new Vector2(-3f, 3f), new Vector2(58f, 16f), TextAlignmentOptions.BottomRight, 14f);
            Img("equiped", t, BottomLeft, new Vector2(2f, 2f), new Vector2(10f, 10f));
            Img("queued", t, BottomLeft, new Vector2(14f, 2f), new Vector2(10f, 10f));
            Text<TextMeshProUGUI>("binding", t, TopLeft, new Vector2(4f, -3f), new Vector2(20f, 14f), TextAlignmentOptions.TopLeft, 12f);
            Img("selected", t, Middle, Vector2.zero, new Vector2(68f, 68f));
            return go;
        }

        private static InventoryGrid Grid(string name, Transform parent, GameObject prefab)
        {
            var go = Ui(name, parent, TopLeft, TopLeft, new Vector2(15f, -15f), new Vector2(560f, 280f));
            var grid = go.AddComponent<InventoryGrid>();
            grid.m_elementPrefab = prefab;
            grid.m_gridRoot = (RectTransform)Stretch("Root", go.transform).transform;
            grid.m_tooltipAnchor = (RectTransform)go.transform;
            return grid;
        }

        private void Build()
        {
            // A 1080-unit-high canvas scaled to the screen, its units centred on the screen.
            var canvasGo = new GameObject("GUI", typeof(RectTransform));
            Canvas = canvasGo.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            float scale = Screen.height / 1080f;
            Canvas.scaleFactor = scale;
            var crt = (RectTransform)canvasGo.transform;
            // Unity drives an overlay canvas's size, scale and position from the screen and
            // scaleFactor itself. Here they are set by hand to the same values: for a 2560x1440
            // screen, scale is 1.333, the size is 1920x1080 and the centre is (1280, 720).
            crt.sizeDelta = new Vector2(Screen.width / scale, 1080f);
            crt.localScale = new Vector3(scale, scale, 1f);
            crt.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            Transform c = canvasGo.transform;

            new GameObject("MessageHud").AddComponent<MessageHud>();
            BuildItems();

            // The HUD: the health panel and food icons in the bottom-left column, the hotkey bar at the top left.
            var hudGo = Stretch("Hud", c);
            var hud = hudGo.AddComponent<Hud>();
            hud.m_healthPanel = (RectTransform)Img("HealthPanel", hudGo.transform, BottomLeft, new Vector2(30f, 40f), new Vector2(90f, 200f)).transform;
            hud.m_foodIcons = Enumerable.Range(0, 3).Select(i => Img("food" + i, hudGo.transform, BottomLeft, new Vector2(40f, 260f + 60f * i), new Vector2(50f, 50f))).ToArray();
            var bar = Ui("HotKeyBar", hudGo.transform, TopLeft, TopLeft, new Vector2(30f, -20f), new Vector2(560f, 64f)).AddComponent<HotkeyBar>();
            bar.m_elementPrefab = HotkeyPrefab();

            // The inventory window: the bag at the top middle, the chest below it, crafting on the left.
            var guiGo = Stretch("InventoryGui", c);
            var root = Stretch("root", guiGo.transform);
            root.AddComponent<CanvasGroup>();
            var anim = guiGo.AddComponent<Animator>();
            Gui = guiGo.AddComponent<InventoryGui>();
            Gui.m_animator = anim;
            Gui.m_inventoryRoot = (RectTransform)root.transform;
            GameObject prefab = ElementPrefab();

            var player = Ui("Player", root.transform, TopMiddle, TopLeft, new Vector2(-330f, -60f), new Vector2(590f, 330f));
            player.AddComponent<Image>().color = new Color(0.2f, 0.15f, 0.1f, 0.9f);
            Gui.m_player = (RectTransform)player.transform;
            Gui.m_playerGrid = Grid("PlayerGrid", player.transform, prefab);
            var armorGroup = Ui("ArmorWeight", player.transform, TopRight, TopLeft, new Vector2(4f, -150f), new Vector2(70f, 150f));
            Gui.m_armor = Text<TextMeshProUGUI>("Armor", armorGroup.transform, TopLeft, new Vector2(5f, -10f), new Vector2(60f, 30f), TextAlignmentOptions.Center, 20f);
            Gui.m_weight = Text<TextMeshProUGUI>("Weight", armorGroup.transform, TopLeft, new Vector2(5f, -80f), new Vector2(60f, 30f), TextAlignmentOptions.Center, 20f);
            Gui.m_weight.font = new TMP_FontAsset { name = "AveriaSerif" };

            var container = Ui("Container", root.transform, TopMiddle, TopLeft, new Vector2(-330f, -420f), new Vector2(590f, 330f));
            container.AddComponent<Image>().color = new Color(0.2f, 0.15f, 0.1f, 0.9f);
            container.SetActive(false);
            Gui.m_container = (RectTransform)container.transform;
            Gui.m_containerGrid = Grid("ContainerGrid", container.transform, prefab);
            var stack = Ui("StackAll", container.transform, TopRight, TopLeft, new Vector2(8f, -20f), new Vector2(100f, 30f));
            Gui.m_stackAllButton = stack.AddComponent<Button>();
            stack.AddComponent<Image>();
            Text<TextMeshProUGUI>("Text", stack.transform, Middle, Vector2.zero, new Vector2(100f, 30f), TextAlignmentOptions.Center, 16f, "Place stacks");
            Ui("gamepad_hint", stack.transform, TopLeft, TopLeft, Vector2.zero, new Vector2(20f, 20f)).AddComponent<UIGamePad>();

            var crafting = Ui("Crafting", root.transform, TopLeft, TopLeft, new Vector2(40f, -60f), new Vector2(540f, 700f));
            crafting.AddComponent<Image>();
            Gui.m_crafting = (RectTransform)crafting.transform;
            var mask = Ui("RecipeList", crafting.transform, TopLeft, TopLeft, new Vector2(10f, -60f), new Vector2(300f, 560f));
            mask.AddComponent<RectMask2D>();
            Gui.m_recipeListRoot = (RectTransform)Ui("Recipes", mask.transform, TopLeft, TopLeft, Vector2.zero, new Vector2(300f, 1200f)).transform;
            Img("recipe0", Gui.m_recipeListRoot, TopLeft, Vector2.zero, new Vector2(300f, 40f));
            var craft = Ui("CraftButton", crafting.transform, TopLeft, TopLeft, new Vector2(330f, -600f), new Vector2(180f, 50f));
            Gui.m_craftButton = craft.AddComponent<Button>();
            craft.AddComponent<Image>();
            var info = Ui("Info", root.transform, TopLeft, TopLeft, new Vector2(600f, -60f), new Vector2(300f, 400f));
            info.SetActive(false);
            Gui.m_info = (RectTransform)info.transform;

            // The key hints, bottom right: one strip for the bag alone, one with a chest open.
            var hintsGo = Stretch("KeyHints", c);
            var hints = hintsGo.AddComponent<KeyHints>();
            hints.m_inventoryHints = HintStrip("Inventory", hintsGo.transform, "Split: Shift", "Move: Ctrl", "Use: Right");
            hints.m_inventoryWithContainerHints = HintStrip("InventoryWithContainer", hintsGo.transform, "Split: Shift", "Move: Ctrl", "Take all: R");
        }

        private static GameObject HintStrip(string name, Transform parent, params string[] labels)
        {
            var strip = Ui(name, parent, BottomRight, BottomRight, new Vector2(-20f, 20f), new Vector2(600f, 40f));
            for (int i = 0; i < labels.Length; i++)
                Text<TextMeshProUGUI>("hint" + i, strip.transform, BottomLeft, new Vector2(200f * i, 5f), new Vector2(180f, 30f), TextAlignmentOptions.Center, 16f, labels[i]);
            strip.SetActive(false);
            return strip;
        }

        // ---- The items ----

        private static readonly (string Name, ItemType Type, int Max, float Armor)[] Catalogue =
        {
            ("HelmetLeather", ItemType.Helmet, 1, 2f), ("HelmetBronze", ItemType.Helmet, 1, 8f),
            ("ArmorLeatherChest", ItemType.Chest, 1, 2f), ("ArmorLeatherLegs", ItemType.Legs, 1, 2f),
            ("CapeDeerHide", ItemType.Shoulder, 1, 1f), ("BeltStrength", ItemType.Utility, 1, 0f),
            ("TrinketAmber", ItemType.Trinket, 1, 0f), ("AxeStone", ItemType.OneHandedWeapon, 1, 0f),
            ("ShieldWood", ItemType.Shield, 1, 0f), ("Torch", ItemType.Torch, 1, 0f),
            ("Wood", ItemType.Material, 50, 0f), ("Stone", ItemType.Material, 50, 0f),
            ("Raspberry", ItemType.Consumable, 50, 0f), ("CookedMeat", ItemType.Consumable, 20, 0f),
        };

        private static void BuildItems()
        {
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            foreach (var entry in Catalogue)
                db.m_items.Add(MakePrefab(entry.Name, entry.Type, entry.Max, entry.Armor));
        }

        /// <summary>A new kind of item in the database, with a drawn icon, its name and its localized word.</summary>
        public static GameObject MakePrefab(string name, ItemType type, int maxStack, float armor = 0f)
        {
            var go = new GameObject(name);
            var data = go.AddComponent<ItemDrop>().m_itemData;
            data.m_dropPrefab = go;
            data.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            data.m_shared.m_itemType = type;
            data.m_shared.m_maxStackSize = maxStack;
            data.m_shared.m_armor = armor;
            bool worn = Humanoid.WornGroup(type) != null;
            data.m_shared.m_useDurability = worn;
            data.m_shared.m_maxQuality = worn ? 4 : 1;
            data.m_shared.m_icons = new[] { Icon(name, type) };
            Localization.instance.m_words["item_" + name.ToLowerInvariant()] =
                string.Concat(name.Select((ch, i) => i > 0 && char.IsUpper(ch) ? " " + char.ToLowerInvariant(ch) : ch.ToString()));
            return go;
        }

        /// <summary>A 32-pixel icon: a shape by item type on a clear ground.</summary>
        private static Sprite Icon(string name, ItemType type)
        {
            const int N = 32;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { name = name };
            var colour = new Color((name.Length * 37 % 100) / 100f, (name[0] * 13 % 100) / 100f, 0.5f, 1f);
            Func<int, int, bool> inside;
            switch (type)
            {
                case ItemType.Helmet: inside = (x, y) => y >= 12 && (x - 16) * (x - 16) + (y - 12) * (y - 12) <= 144; break;
                case ItemType.Chest: inside = (x, y) => x >= 6 && x < 26 && y >= 4 && y < 28; break;
                case ItemType.Legs: inside = (x, y) => y >= 2 && y < 28 && ((x >= 8 && x < 14) || (x >= 18 && x < 24) || y >= 22 && x >= 8 && x < 24); break;
                case ItemType.Shoulder: inside = (x, y) => y >= 4 && y < 28 && Math.Abs(x - 16) <= 4 + (28 - y) / 3; break;
                case ItemType.Utility: inside = (x, y) => y >= 13 && y < 19 && x >= 2 && x < 30; break;
                case ItemType.Trinket: inside = (x, y) => Math.Abs(x - 16) + Math.Abs(y - 16) <= 10; break;
                default: inside = (x, y) => (x - 16) * (x - 16) + (y - 16) * (y - 16) <= 100; break;
            }
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    tex.SetPixel(x, y, inside(x, y) ? colour : new Color(0f, 0f, 0f, 0f));
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }

        /// <summary>A new item from the database; an unknown name with a type makes a new kind.</summary>
        public ItemDrop.ItemData NewItem(string name, int stack, ItemType? type = null, int maxStack = 1)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null)
            {
                if (type == null) throw new ArgumentException("No item called " + name + "; give its type and max stack to make one.");
                prefab = MakePrefab(name, type.Value, maxStack);
                ObjectDB.instance.m_items.Add(prefab);
            }
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Max(1, Math.Min(stack, item.m_shared.m_maxStackSize));
            return item;
        }

        // ---- The player ----

        private void Spawn()
        {
            var go = new GameObject("Player");
            Player = go.AddComponent<Player>();
            Player.m_localPlayer = Player;
            if (File.Exists(Player.m_saveFile)) Player.Load();
            Engine.RunFrame();
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.RunFrame();
        }

        /// <summary>Lines the log and the message HUD have added since the last call.</summary>
        public string News()
        {
            var sb = new StringBuilder();
            lock (ManualLogSource.Lines)
                for (; _logShown < ManualLogSource.Lines.Count; _logShown++) sb.AppendLine(ManualLogSource.Lines[_logShown]);
            var shown = MessageHud.instance.m_shown;
            for (; _messagesShown < shown.Count; _messagesShown++) sb.AppendLine("  message " + shown[_messagesShown]);
            return sb.ToString();
        }

        public ConfigEntryBase Setting(string sectionDotKey) =>
            Plugin.Config.Entries.FirstOrDefault(e => string.Equals(e.Definition.ToString(), sectionDotKey, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("No setting " + sectionDotKey);
    }
}
