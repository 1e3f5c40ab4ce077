// The player's typed actions in the stand-in game, one a line, and what "show" prints.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

namespace StandIn
{
    public static class Actions
    {
        public const string Help =
@"Actions, one a line:
  give NAME [STACK] | give NAME TYPE STACK MAXSTACK   an item into the bag
  open | close                                       the inventory
  chest mine|other [W H]                             open a chest with the inventory
  click bag|chest X Y [right] | click slot NAME [right]   a press on what is drawn there
  use X Y                                            use the bag item at a cell
  sort | chestsort | stackall                        the panel's Sort, the chest's Sort, Place stacks
  split [N]                                          the split dialog's OK (half the stack by default)
  press KEY | hold KEY | release KEY                 keys by Unity name: Alpha9, Minus, LeftAlt, LeftShift
  frames N | console LINE | set SECTION.KEY VALUE | call MEMBER [ARGS]
  save | load | die | show | help | quit";

        /// <summary>Runs one action and then a frame; returns what it prints.</summary>
        public static string Do(World w, string line)
        {
            string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "";
            string said = "";
            var gui = w.Gui;
            Inventory bag = w.Player.GetInventory();
            switch (a[0].ToLowerInvariant())
            {
                case "give":
                    var item = a.Length >= 5
                        ? w.NewItem(a[1], Int(a[3]), (ItemType)Enum.Parse(typeof(ItemType), a[2], true), Int(a[4]))
                        : w.NewItem(a[1], a.Length > 2 ? Int(a[2]) : 1);
                    said = bag.AddItem(item) ? "" : "No room for " + a[1];
                    break;
                case "open": gui.Show(null); w.Frames(10); break;
                case "close": gui.Hide(); w.Frames(10); break;
                case "chest":
                    w.Chest = new GameObject("Chest").AddComponent<Container>();
                    w.Chest.m_nview.m_owner = a.Length > 1 && a[1] == "other" ? ZNetView.LocalId + 1 : ZNetView.LocalId;
                    if (a.Length > 3) w.Chest.m_inventory = new Inventory("Chest", Int(a[2]), Int(a[3]));
                    gui.Show(w.Chest);
                    w.Frames(10);
                    break;
                case "click": said = Click(w, a); break;
                case "use":
                    gui.m_playerGrid.UpdateInventory(bag, w.Player, gui.m_dragItem);
                    gui.m_playerGrid.OnRightClick(gui.m_playerGrid.m_elements[Int(a[2]) * bag.GetWidth() + Int(a[1])].GetComponent<UIInputHandler>());
                    break;
                case "sort": said = PressButton(Named(gui.m_player, "BaggiSort")); break;
                case "chestsort": said = PressButton(Named(gui.m_container, "BaggiSort")); break;
                case "stackall": said = PressButton(gui.m_stackAllButton); break;
                case "split":
                    if (gui.m_splitItem == null) return "No split dialog is open.\n";
                    gui.OnSplitOk(a.Length > 1 ? Int(a[1]) : gui.m_splitItem.m_stack / 2);
                    break;
                case "press": Input.Press(Key(a[1])); break;
                case "hold": Input.Hold(Key(a[1]), true); break;
                case "release": Input.Hold(Key(a[1]), false); break;
                case "frames": w.Frames(Int(a[1]) - 1); break;
                case "console": said = Terminal.RunLine(line.Trim().Substring(a[0].Length).Trim()); break;
                case "set": w.Setting(a[1]).SetSerializedValue(string.Join(" ", a.Skip(2))); break;
                case "call": said = Call(w, a); break;
                case "save": w.Player.Save(); said = "Saved."; break;
                case "load": w.Player.Load(); break;
                case "die": w.Player.OnDeath(); break;
                case "show": return Show(w);
                case "help": return Help + "\n";
                default: return "Unknown action " + a[0] + ". Type help.\n";
            }
            w.Frames(1);
            return (said.Length > 0 ? said + "\n" : "") + w.News();
        }

        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        private static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

        private static Button Named(Transform under, string name) =>
            under.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.gameObject.name == name);

        private static string PressButton(Button b)
        {
            if (b == null || !b.gameObject.activeInHierarchy || !InventoryGui.IsVisible()) return "That button is not shown.";
            b.onClick.Invoke();
            return "";
        }

        // ---- Presses land on whatever is drawn at the point ----

        private static string Click(World w, string[] a)
        {
            bool right = a[a.Length - 1] == "right";
            Rect target;
            if (a[1] == "slot")
            {
                int slot = SlotIndex(a[2]);
                var f = (float[])Invoke("IconScreenRect", slot);
                target = new Rect(f[0], f[1], f[2], f[3]);
            }
            else
            {
                InventoryGrid grid = a[1] == "chest" ? w.Gui.m_containerGrid : w.Gui.m_playerGrid;
                if (!grid.gameObject.activeInHierarchy || grid.m_inventory == null) return "That grid is not shown.";
                int i = Int(a[3]) * grid.m_inventory.GetWidth() + Int(a[2]);
                if (i < 0 || i >= grid.m_elements.Count) return "No such cell.";
                target = ScreenRect((RectTransform)grid.m_elements[i].transform);
            }
            Vector2 p = target.center;
            UIInputHandler hit = null;
            int bestOrder = int.MinValue, index = 0, bestIndex = -1;
            // Only UIInputHandler objects are tested, so an image drawn over a cell never blocks
            // the press. In Unity, the topmost raycast-target graphic would take it.
            foreach (var h in w.Canvas.GetComponentsInChildren<UIInputHandler>(false))
            {
                index++;
                if (!ScreenRect((RectTransform)h.transform).Contains(p)) continue;
                int order = DrawOrder(h.transform);
                if (order > bestOrder || (order == bestOrder && index > bestIndex)) { hit = h; bestOrder = order; bestIndex = index; }
            }
            if (hit == null) return "Nothing to press at " + p + ".";
            hit.OnPointerDown(right);
            return "";
        }

        private static int DrawOrder(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c != null && (c.overrideSorting || c.isRootCanvas)) return c.sortingOrder;
            }
            return 0;
        }

        private static readonly Vector3[] Corners = new Vector3[4];

        private static Rect ScreenRect(RectTransform rt)
        {
            rt.GetWorldCorners(Corners);
            return Rect.MinMaxRect(Corners[0].x, Corners[0].y, Corners[2].x, Corners[2].y);
        }

        private static readonly string[] SlotNames = { "Helmet", "Chest", "Legs", "Cape", "Utility", "Trinket", "Quick1", "Quick2", "Quick3" };
        private static readonly string[] SlotLabels = { "Head", "Chest", "Legs", "Cape", "Belt", "Trinket", "1", "2", "3" };

        private static int SlotIndex(string s)
        {
            int i = Array.FindIndex(SlotNames, n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase));
            if (i < 0) i = Array.FindIndex(SlotLabels, n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : Int(s);
        }

        // ---- Another plug-in calling the API ----

        private static MemberInfo Api(string name)
        {
            var type = Type.GetType("PeldeBex.Baggi.BaggiControl, PeldeBex.Baggi", true);
            return (MemberInfo)type.GetMethod(name, BindingFlags.Public | BindingFlags.Static)
                ?? type.GetProperty(name, BindingFlags.Public | BindingFlags.Static)
                ?? throw new ArgumentException("BaggiControl has no " + name);
        }

        private static object Invoke(string name, params object[] args) => ((MethodInfo)Api(name)).Invoke(null, args);

        private static string Call(World w, string[] a)
        {
            MemberInfo m = Api(a[1]);
            object result;
            if (m is PropertyInfo p) result = p.GetValue(null);
            else
            {
                var method = (MethodInfo)m;
                var args = new List<object>();
                int next = 2;
                foreach (var param in method.GetParameters())
                {
                    if (param.ParameterType == typeof(ItemDrop.ItemData))
                    {
                        args.Add(w.Player.GetInventory().GetItemAt(Int(a[next]), Int(a[next + 1])));
                        next += 2;
                    }
                    else if (param.ParameterType == typeof(int)) { args.Add(int.TryParse(a[next], out int n) ? n : SlotIndex(a[next])); next++; }
                    else args.Add(Convert.ChangeType(a[next++], param.ParameterType, CultureInfo.InvariantCulture));
                }
                result = method.Invoke(null, args.ToArray());
                if (method.ReturnType == typeof(void)) return a[1] + " done.";
            }
            return a[1] + " = " + Format(result);
        }

        private static string Format(object v)
        {
            switch (v)
            {
                case null: return "null";
                case float[] f: return "[" + string.Join(", ", f.Select(x => x.ToString("0.#", CultureInfo.InvariantCulture))) + "]";
                case IEnumerable e when !(v is string): return "[" + string.Join(", ", e.Cast<object>()) + "]";
                case ItemDrop.ItemData i: return Short(i);
                default: return v.ToString();
            }
        }

        // ---- show ----

        private static string Short(ItemDrop.ItemData i) =>
            i.m_dropPrefab.name + (i.m_stack > 1 ? " x" + i.m_stack : "") + (i.m_equipped ? " (worn)" : "")
            + (i.m_customData.Keys.Any(k => k.EndsWith(".lock")) ? " (locked)" : "")
            + string.Concat(i.m_customData.Where(p => p.Key.EndsWith(".slot")).Select(p => " (tag " + p.Value + ")"));

        private static void Grid(StringBuilder sb, string title, Inventory inv)
        {
            sb.AppendLine(title + " (" + inv.GetWidth() + "x" + inv.GetHeight() + "):");
            for (int y = 0; y < inv.GetHeight(); y++)
                sb.AppendLine("  row " + y + ": " + string.Join(" | ", Enumerable.Range(0, inv.GetWidth())
                    .Select(x => inv.GetItemAt(x, y) is ItemDrop.ItemData i ? Short(i) : ".")));
            foreach (var i in inv.GetAllItems().Where(i => i.m_gridPos.x < 0 || i.m_gridPos.y < 0 || i.m_gridPos.x >= inv.GetWidth() || i.m_gridPos.y >= inv.GetHeight()))
                sb.AppendLine("  at " + i.m_gridPos + ": " + Short(i));
        }

        public static string Show(World w)
        {
            var sb = new StringBuilder();
            var gui = w.Gui;
            Grid(sb, "Bag", w.Player.GetInventory());
            if (gui.m_currentContainer != null) Grid(sb, "Chest" + (gui.m_currentContainer.IsOwner() ? "" : " (someone else's)"), gui.m_currentContainer.GetInventory());
            if (w.Player.m_tombstone != null) Grid(sb, "Tombstone", w.Player.m_tombstone.GetInventory());
            if (gui.m_dragItem != null) sb.AppendLine("Carrying: " + Short(gui.m_dragItem) + " (" + gui.m_dragAmount + ")");
            if (gui.m_splitItem != null) sb.AppendLine("Split dialog open for " + Short(gui.m_splitItem));

            var panel = gui.m_player.Find("BaggiSlots");
            if (InventoryGui.IsVisible() && panel != null)
            {
                sb.AppendLine("Panel: " + (panel.gameObject.activeSelf ? Property("PanelPlacement") : "hidden") + " " + Call(w, new[] { "call", "PanelScreenRect" }));
                for (int s = 0; s < SlotNames.Length; s++)
                {
                    var item = (ItemDrop.ItemData)Invoke("SlotItem", s);
                    var icon = (float[])Invoke("IconScreenRect", s);
                    var cell = panel.GetComponentsInChildren<InventoryElement>(true).FirstOrDefault(e => Near(e.m_icon, icon));
                    bool mark = cell != null && cell.transform.Find("BaggiLock") is Transform l && l.gameObject.activeSelf;
                    sb.AppendLine("  " + SlotLabels[s].PadRight(8) + (item != null ? Short(item) : (bool)Invoke("HintShown", s) ? "(hint)" : "(empty)")
                        + (cell != null && cell.m_amount.enabled ? " [" + cell.m_amount.text + "]" : "")
                        + " text=\"" + Invoke("CellText", s) + "\" topic=\"" + Invoke("TooltipTopic", s) + "\""
                        + (mark ? " (lock mark)" : ""));
                }
                var note = panel.Find("BaggiNote")?.GetComponent<TMP_Text>();
                if (note != null && note.text.Length > 0) sb.AppendLine("  note: " + note.text);
            }
            var bar = w.Canvas.transform.Find("Hud/HotKeyBar/BaggiQuickBar");
            if (bar != null && bar.gameObject.activeInHierarchy)
                sb.AppendLine("Quick bar: " + string.Join(" | ", bar.Cast<Transform>().Select(t =>
                    t.Find("binding").GetComponent<TMP_Text>().text + ": " + (t.Find("icon").gameObject.activeSelf ? t.Find("icon").GetComponent<Image>().sprite.name : "-")
                    + (t.Find("amount").gameObject.activeSelf ? " " + t.Find("amount").GetComponent<TMP_Text>().text : "")
                    + (t.Find("equiped").activeSelf() ? " (worn)" : ""))));
            var marks = gui.m_playerGrid.m_elements.Where(e => e.transform.Find("BaggiLock") is Transform l && l.gameObject.activeSelf).Select(e => e.m_pos.ToString()).ToList();
            if (marks.Count > 0) sb.AppendLine("Lock marks on bag cells: " + string.Join(" ", marks));
            sb.Append(w.News());
            return sb.ToString();
        }

        private static bool activeSelf(this Transform t) => t.gameObject.activeSelf;

        private static bool Near(Image icon, float[] r)
        {
            var rt = icon.rectTransform;
            var c = ScreenRect(rt);
            return Math.Abs(c.x - r[0]) < 0.01f && Math.Abs(c.y - r[1]) < 0.01f;
        }

        private static string Property(string name) => ((PropertyInfo)Api(name)).GetValue(null)?.ToString();
    }
}
